namespace AlbeRo.LumenX.Utilities.SentriX
{
    /// <summary>
    /// The SentriX fields of an HSM certificate, as HSM.ParseHsmCertificate reads them from its private extensions.
    /// </summary>
    public class HsmCertificateInfo
    {
        public byte[] SentriXUuid { get; set; }
        public string ManufacturerId { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string SubjectCn { get; set; }
        public byte[] CkaIdBytes { get; set; }
    }
}
