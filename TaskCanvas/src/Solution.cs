/*
 * Answers questions about what is open in Visual Studio, using both the IVsSolution service and
 * the DTE automation object. IsFolderOpen reads a solution property through IVsSolution. When it
 * is true, the directory comes from GetSolutionInfo; otherwise it is derived from the DTE solution
 * file name. IsSolutionReady combines these checks to decide whether a location is available.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.IO;

namespace TaskCanvas
{
    class Solution
    {
        VSServices vs;
        IVsSolution vsSolution;

        public Solution(VSServices vs)
        {
            this.vs = vs;
            vsSolution = (IVsSolution)vs.GetService(typeof(SVsSolution));
        }

        public String GetSolutionDirectory()
        {
            if (IsFolderOpen())
            {
                string solutionDir, solutionFile, userFile;
                vsSolution.GetSolutionInfo(out solutionDir, out solutionFile, out userFile);
                return solutionDir;
            }
            else
            {
                string fileName = GetSolutionFile();
                return Path.GetDirectoryName(fileName);
            }
        }

        public String GetSolutionFile()
        {
            EnvDTE.Solution s = vs.GetDTE().Solution;
            return s.FileName;
        }

        public bool IsSolutionReady()
        {
            bool isFolder = IsFolderOpen();
            // Ready means either an open folder with a known directory, or an open solution whose
            // file name is rooted and exists on disk. The || short-circuits, so the second check
            // runs only when the first fails.
            return (isFolder && (GetSolutionDirectory() != null)) || (IsSolutionOpen() && IsSolutionPathValid());
        }

        public bool IsFolderOpen()
        {
            object isFolderOpen;

            vsSolution.GetProperty((int)__VSPROPID7.VSPROPID_IsInOpenFolderMode, out isFolderOpen);
            return (bool)isFolderOpen;
        }

        private bool IsSolutionOpen()
        {
            return ((vs.GetDTE() != null) && (vs.GetDTE().Solution != null) && vs.GetDTE().Solution.IsOpen);
        }

        private bool IsSolutionPathValid()
        {
            try
            {
                EnvDTE.Solution s = vs.GetDTE().Solution;
                String solutionFile = s.FileName;
                return (solutionFile != null) && (solutionFile.Length > 0) && Path.IsPathRooted(solutionFile) && File.Exists(solutionFile);
            }
            catch (Exception){}
            return false;
        }
    }
}
