// Part of the IDE stand-in (not Visual Studio): the open solution, behind the automation Solution
// and the SVsSolution and SVsSolutionBuildManager services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    public class ProjectEntry
    {
        public string Name;
        public string UniqueName;
        public string FullPath;
    }

    public class SolutionFile
    {
        public readonly List<ProjectEntry> Projects = new List<ProjectEntry>();
        public readonly List<IVsSolutionEvents> SolutionSinks = new List<IVsSolutionEvents>();
        public readonly List<IVsUpdateSolutionEvents> UpdateSinks = new List<IVsUpdateSolutionEvents>();
        private readonly Dictionary<uint, object> _advised = new Dictionary<uint, object>();
        private uint _lastCookie;

        /// <summary>
        /// Reads the projects from the Project lines of a classic-format solution; with no path
        /// there is no solution open.
        /// </summary>
        public SolutionFile(string path)
        {
            SolutionBuild = new SolutionBuildSet();
            FullName = path == null ? "" : Path.GetFullPath(path);
            if (path == null)
                return;
            var directory = Path.GetDirectoryName(FullName);
            var projectLine = new Regex("^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*\\.\\w+proj)\"");
            foreach (Match match in File.ReadLines(FullName).Select(l => projectLine.Match(l)).Where(m => m.Success))
            {
                var uniqueName = match.Groups[2].Value.Replace('\\', '/');
                Projects.Add(new ProjectEntry
                {
                    Name = match.Groups[1].Value, UniqueName = uniqueName,
                    FullPath = Path.GetFullPath(Path.Combine(directory, uniqueName))
                });
            }
        }

        public string FullName { get; private set; }
        public string FileName { get { return FullName; } }
        public SolutionBuildSet SolutionBuild { get; private set; }

        public int AdviseSolutionEvents(IVsSolutionEvents pSink, out uint pdwCookie)
        {
            SolutionSinks.Add(pSink);
            _advised[pdwCookie = ++_lastCookie] = pSink;
            return 0;
        }

        public int AdviseUpdateSolutionEvents(IVsUpdateSolutionEvents pIVsUpdateSolutionEvents, out uint pdwCookie)
        {
            UpdateSinks.Add(pIVsUpdateSolutionEvents);
            _advised[pdwCookie = ++_lastCookie] = pIVsUpdateSolutionEvents;
            return 0;
        }

        public int UnadviseSolutionEvents(uint dwCookie)
        {
            SolutionSinks.Remove(_advised[dwCookie] as IVsSolutionEvents);
            return 0;
        }

        public int UnadviseUpdateSolutionEvents(uint dwCookie)
        {
            UpdateSinks.Remove(_advised[dwCookie] as IVsUpdateSolutionEvents);
            return 0;
        }

        /// <summary>
        /// This stub ignores grfGetOpts and always lists every project, whereas the real
        /// IVsSolution.GetProjectFilesInSolution takes its listing options from those flags.
        /// </summary>
        public int GetProjectFilesInSolution(uint grfGetOpts, uint cProjects, string[] rgbstrProjectNames, out uint pcProjectsFetched)
        {
            pcProjectsFetched = rgbstrProjectNames == null ? (uint)Projects.Count : Math.Min(cProjects, (uint)Projects.Count);
            for (var i = 0; rgbstrProjectNames != null && i < pcProjectsFetched; i++)
                rgbstrProjectNames[i] = Projects[i].UniqueName;
            return 0;
        }

        public int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy)
        {
            var project = Projects.FirstOrDefault(p => p.UniqueName == pszUniqueName || p.FullPath == pszUniqueName);
            ppHierarchy = project == null ? null : Dispatch.As<IVsHierarchy>(project);
            return project == null ? unchecked((int)0x80004005) : 0;
        }

        /// <summary>
        /// Only the project count is answered here and any other property gives E_NOTIMPL, unlike
        /// the real IVsSolution, which answers many solution properties.
        /// </summary>
        public int GetProperty(int propid, out object pvar)
        {
            pvar = propid == (int)__VSPROPID.VSPROPID_ProjectCount ? (object)Projects.Count : null;
            return pvar == null ? unchecked((int)0x80004001) : 0;
        }
    }

    public class SolutionBuildSet
    {
        public Configuration ActiveConfiguration { get { return new Configuration(); } }
    }

    public class Configuration
    {
        /// <summary>
        /// This is always Debug in the stub, whereas the real configuration's Name is whichever
        /// configuration is active.
        /// </summary>
        public string Name { get { return "Debug"; } }
    }
}
