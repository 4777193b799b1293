using System;

namespace QuareBex.Dir
{
    public static class DirectoryManager
    {
        private static readonly string x86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        private static readonly string x64Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        private static readonly string appLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string localAppData = appLocal + @"\Hermes360Guard\";
        private static readonly string Local86AppInstall = x86Path + @"\ObmeNo 360 Guard\";
        private static readonly string main360Guardx86 = x86Path + @"\ObmeNo 360 Guard\360Guard\";
        private static readonly string Local64AppInstall = x64Path + @"\ObmeNo 360 Guard\";
        private static readonly string local64MeshAgent = x64Path + @"\Mesh Agent\";
        private static readonly string local86MeshAgent = x86Path + @"\Mesh Agent\";
        private static readonly string local86OssecAgent = x86Path + @"\ossec-agent\";
        private static readonly string local86XDRAgent = x86Path + @"\XDR\";
        private static readonly string local86SASEConf = x86Path + @"\ObmeNo 360 Guard\360Guard\Config\";
        public static string Local86SASEConf() { return local86SASEConf + @"TaltedexInternet.conf"; }
        public static string LocalAppData() { return localAppData; }
        public static string Main360Guardx86() { return main360Guardx86; }
        public static string X86() { return x86Path; }
        public static string X64() { return x64Path; }
        public static string Local86AppPath() { return Local86AppInstall; }
        public static string Local64AppPath() { return Local64AppInstall; }
        public static string Local64MeshAgent() { return local64MeshAgent; }
        public static string Local86MeshAgent() { return local86MeshAgent; }
        public static string Local86OssecAgent() { return local86OssecAgent; }
        public static string Local86XDRAgent() { return local86XDRAgent; }
    }
}
