using System.Reflection;

namespace WaveMate
{
    /// <summary>
    /// Company and copyright from the assembly's attributes, for the about box and the reports.
    /// </summary>
    public class AssyInfo
    {
        public string Company { get; private set; }
        public string Copyright { get; private set; }
        public string Website { get; private set; }
        // A custom (OEM) product hides the maker's logo.
        public bool CustomProduct { get; private set; }

        public AssyInfo()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            Company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
            Copyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
            Website = "http://www.brivofen.example";
            CustomProduct = false;
        }
    }
}
