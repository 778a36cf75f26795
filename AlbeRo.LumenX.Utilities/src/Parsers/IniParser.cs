/*
 * Parses INI-style text from a string or stream into named sections, each a dictionary of
 * key/value strings, and counts the distinct sections and keys. All parsing happens during
 * construction. Init pulls lines through TokenizeLine, which classifies each line. Match skips
 * everything before the first header. After that, headers go to CreateNewSection and key lines go
 * to AddPropertyToSection. GetProperty and the indexer only read the dictionaries built there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AlbeRo.LumenX.Utilities.Parsers
{
    public class IniParser
    {
        private enum LineType
        {
            WhiteSpace,
            SectionHeader,
            Property,
            End
        }

        public struct Section
        {
            public string Name;
            public Dictionary<string, string> Properties;
        }

        public int SectionCount { get; private set; } = 0;
        public int PropertyCount { get; private set; } = 0;

        private Dictionary<string, Section> _sectionList;
        /// <summary>
        /// Captures the text between the first '[' and the next ']', so "[main] ; note" names the
        /// section "main" and trailing text is ignored.
        /// </summary>
        private readonly Regex _sectionRegex = new Regex(@"^\s*\[(.*?)\]");
        /// <summary>
        /// Needs at least one character after '=', so a line such as "name =" only matches the next
        /// pattern.
        /// </summary>
        private readonly Regex _propertyRegex = new Regex(@"\s*(.+?)\s*=\s*(.+)");
        private readonly Regex _propertyEmptyRegex = new Regex(@"\s*(.+?)\s*=");

        public IniParser(string input)
        {
            Init(new MemoryStream(Encoding.UTF8.GetBytes(input)));
        }

        public IniParser(Stream file)
        {
            Init(file);
        }

        public string GetProperty(string sectionName, string propertyName)
        {
            // A missing section and a missing key both yield an empty string, the same result as a
            // key written with no value.
            if (_sectionList == null || !_sectionList.ContainsKey(sectionName))
                return string.Empty;

            Section s = _sectionList[sectionName];
            return !s.Properties.ContainsKey(propertyName) ? string.Empty : s.Properties[propertyName];
        }

        public Dictionary<string, string> this[string section]
        {
            get
            {
                // Unlike GetProperty, a missing section throws here. The returned dictionary is
                // the parser's own, so edits to it change later lookups.
                if (_sectionList == null || !_sectionList.ContainsKey(section))
                    throw new KeyNotFoundException($"Section '{section}' not found");

                return _sectionList[section].Properties;
            }
        }


        private void Init(Stream file)
        {
            SectionCount = 0;
            PropertyCount = 0;
            _sectionList = new Dictionary<string, Section>();
            Section curSection;

            // Disposing the reader also closes the caller's stream.
            using (StreamReader reader = new StreamReader(file))
            {
                // Skip to the first section header
                string line = Match(LineType.SectionHeader, reader);
                // Lines before the first header, key lines included, are consumed by Match and
                // dropped. Input with no header throws.
                if (string.IsNullOrEmpty(line))
                    throw new Exception("Error parsing file");
                curSection = CreateNewSection(line);
                _sectionList.Add(curSection.Name, curSection);

                LineType ret;
                while ((ret = TokenizeLine(reader, out line)) != LineType.End)
                {
                    switch (ret)
                    {
                        case LineType.SectionHeader:
                            curSection = CreateNewSection(line ?? string.Empty);
                            // Section is a struct, but its Properties dictionary is shared by
                            // reference. Switching curSection to the stored copy therefore makes
                            // later keys land in the first section of that name. SectionCount is
                            // lowered because CreateNewSection already counted this header.
                            if (!_sectionList.TryAdd(curSection.Name, curSection))
                            {
                                // A repeated section goes on adding to the first one of its name.
                                curSection = _sectionList[curSection.Name];
                                SectionCount--;
                            }
                            break;

                        case LineType.Property:
                            AddPropertyToSection(curSection, line ?? string.Empty);
                            break;
                    }
                }
            }
        }


        private LineType TokenizeLine(StreamReader reader, out string token)
        {
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                // Only a ';' in the first column marks a comment. Blank and comment lines come
                // back as WhiteSpace, which Init ignores.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";"))
                {
                    token = line;
                    return LineType.WhiteSpace;
                }

                Match sectionMatch = _sectionRegex.Match(line);
                if (sectionMatch.Success)
                {
                    token = line;
                    return LineType.SectionHeader;
                }

                Match propertyMatch = _propertyRegex.Match(line);
                Match propertyEmptyMatch = _propertyEmptyRegex.Match(line);
                // A line that is neither a header nor contains '=' falls through, and the loop
                // reads on, so it is skipped silently.
                if (propertyMatch.Success || propertyEmptyMatch.Success)
                {
                    token = line;
                    return LineType.Property;
                }
            }

            token = string.Empty;
            return LineType.End;
        }

        private string Match(LineType type, StreamReader reader)
        {
            string line;
            LineType ret;
            do
            {
                // Each call consumes lines, so every line before the returned one is lost to the
                // caller.
                ret = TokenizeLine(reader, out line);
                if (ret == type)
                    return line;
            } while (ret != LineType.End);

            return string.Empty;
        }

        private Section CreateNewSection(string line)
        {
            Section ret = new ()
            {
                Name = string.Empty,
                Properties = null
            };

            Match match = _sectionRegex.Match(line);
            if (match.Success)
            {
                ret.Name = match.Groups[1].Value;
                ret.Properties = new Dictionary<string, string>();
            }

            SectionCount++;
            return ret;
        }

        private void AddPropertyToSection(Section section, string line)
        {
            Match match = _propertyRegex.Match(line);
            if (match.Success)
                if (!section.Properties.ContainsKey(match.Groups[1].Value))
                {
                    // Example: "port = 80 ; http" gives key "port" and group 2 "80 ; http";
                    // splitting on ';' and trimming stores "80". The first value for a key wins,
                    // and later duplicates are ignored.
                    string[] propertyValue = match.Groups[2].Value.Split(';');
                    string propValue = propertyValue[0].TrimEnd(); // Remove comments

                    section.Properties.Add(match.Groups[1].Value, propValue);
                    PropertyCount++;
                }

            // For "port = 80" this also matches with key "port", which is already present, so
            // nothing is added. Only a line like "name =" adds "name" with an empty value.
            match = _propertyEmptyRegex.Match(line);
            if (match.Success)
                if (!section.Properties.ContainsKey(match.Groups[1].Value))
                {
                    section.Properties.Add(match.Groups[1].Value, string.Empty);
                    PropertyCount++;
                }
        }
    }
}
