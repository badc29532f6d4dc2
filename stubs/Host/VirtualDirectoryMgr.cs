// Stand-in for the host program, which can't be had here: its virtual directories, read from
// an ini file with one [vdirname] section a vdir and {FIELD-GUID}=value lines.
using System;
using System.Collections;
using System.Collections.Generic;
using Tallanor.Plugin;

namespace Tallanor.Stubs
{
    public class VirtualDirectoryMgr : IVirtualDirectoryMgr
    {
        Dictionary<string, VirtualDirectory> m_VDirs = new Dictionary<string, VirtualDirectory>();

        public VirtualDirectoryMgr(IEnumerable<string> IniLines)
        {
            VDirList = new ArrayList();
            VirtualDirectory p_Current = null;
            foreach (string p_RawLine in IniLines)
            {
                string p_Line = p_RawLine.Trim();
                if (p_Line.Length == 0 || p_Line.StartsWith(";"))
                    continue;

                if (p_Line.StartsWith("[") && p_Line.EndsWith("]"))
                {
                    p_Current = new VirtualDirectory(p_Line.Substring(1, p_Line.Length - 2));
                    m_VDirs[p_Current.Name] = p_Current;
                    VDirList.Add(p_Current);
                    continue;
                }

                int p_Eq = p_Line.IndexOf('=');
                p_Current.Fields[p_Line.Substring(0, p_Eq).Trim()] = p_Line.Substring(p_Eq + 1).Trim();
            }
        }

        public ArrayList VDirList { get; private set; }

        public IVirtualDirectory GetVirtualDirectory(string Name)
        {
            VirtualDirectory p_VDir;
            m_VDirs.TryGetValue(Name, out p_VDir);
            return p_VDir;
        }
    }

    public class VirtualDirectory : IVirtualDirectory
    {
        public VirtualDirectory(string Name)
        {
            this.Name = Name;
            Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Name { get; private set; }

        public Dictionary<string, string> Fields { get; private set; }

        public string GetSafeCardFieldValue(string FieldId)
        {
            string p_Value;
            Fields.TryGetValue(FieldId, out p_Value);
            return p_Value;
        }
    }
}
