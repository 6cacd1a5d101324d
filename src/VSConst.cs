using System;

namespace VSSpeeder
{
    /// <summary>
    /// Project type GUIDs that identify the kind of project in a solution.
    /// </summary>
    public static class VSConst
    {
        /// <summary>
        /// The GUID for nested project in VS Solution.
        /// </summary>
        public static readonly Guid NestedProjectGuid = new Guid("{1CFCDD29-C8A2-4556-9C2E-5ABBD9952B20}");
        /// <summary>
        /// GUID for CSharp project
        /// </summary>
        public static readonly Guid CsProjectGuid = new Guid("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}");
        /// <summary>
        /// GUID for VB project
        /// </summary>
        public static readonly Guid VbProjectGuid = new Guid("{F184B08F-C81C-45F6-A57F-5ABD9991F28F}");
        /// <summary>
        /// GUID for VC project
        /// </summary>
        public static readonly Guid VcProjectGuid = new Guid("{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}");
        public static readonly Guid SampleLanguageProjectGuid = new Guid("{B6207E59-9758-4e9c-8AE3-AE4FACF71C82}");
    }
}
