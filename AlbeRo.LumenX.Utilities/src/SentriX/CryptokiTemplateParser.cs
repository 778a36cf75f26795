using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace AlbeRo.LumenX.Utilities.SentriX
{
    /// <summary>
    /// Reads the attributes of a PKCS#11 object template that key wrapping and key conversion look at.
    /// </summary>
    public static class CryptokiTemplateParser
    {
        public static CKO GetObjectClass(List<IObjectAttribute> template)
        {
            IObjectAttribute attribute = Find(template, CKA.CKA_CLASS) ?? throw new ArgumentException("Template has no CKA_CLASS");
            return (CKO)attribute.GetValueAsUlong();
        }

        public static CKK GetKeyType(List<IObjectAttribute> template)
        {
            IObjectAttribute attribute = Find(template, CKA.CKA_KEY_TYPE) ?? throw new ArgumentException("Template has no CKA_KEY_TYPE");
            return (CKK)attribute.GetValueAsUlong();
        }

        /// <summary>The label; for an EC key it names the curve by OID. Null when the template has none.</summary>
        public static string GetLabel(List<IObjectAttribute> template)
        {
            return Find(template, CKA.CKA_LABEL)?.GetValueAsString();
        }

        /// <summary>The key length in bytes, or 0 when the template has none.</summary>
        public static ulong GetValueLength(List<IObjectAttribute> template)
        {
            return Find(template, CKA.CKA_VALUE_LEN)?.GetValueAsUlong() ?? 0;
        }

        /// <summary>The RSA modulus length in bits, or 0 when the template has none.</summary>
        public static ulong GetModulusBits(List<IObjectAttribute> template)
        {
            return Find(template, CKA.CKA_MODULUS_BITS)?.GetValueAsUlong() ?? 0;
        }

        private static IObjectAttribute Find(List<IObjectAttribute> template, CKA type)
        {
            return template.LastOrDefault(attribute => attribute.Type == (ulong)type);
        }
    }
}
