/*
 * Reads and switches the current Git branch by reaching Visual Studio's Git services through
 * reflection. Every type is loaded by its assembly-qualified name, with a version built from the
 * DTE version. The active repository is the first entry of the Git extension service's
 * ActiveRepositories. Checkout calls CheckoutBranchAsync on a service found through a non-public
 * field of that same service object.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace TaskCanvas
{
    internal class GitExt
    {
        public GitExt(VSServices vs)
        {
            this.vs = vs;
        }

        /// <summary>
        /// Returns null rather than throwing when any step fails, including when there is no active
        /// repository.
        /// </summary>
        public string GetCurrentBranchName()
        {
            try
            {
                object repo = GetActiveRepository();
                object currentBranch = GetProperty(repo, "CurrentBranch");
                object name = GetProperty(currentBranch, "Name");
                return name as string;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Unlike the branch name lookup, failures here are thrown to the caller; the returned task
        /// is whatever CheckoutBranchAsync returns.
        /// </summary>
        public System.Threading.Tasks.Task SwitchToBranchAsync(string branch)
        {
            string dte = GetDTEVersion();
            Type t = Type.GetType("Microsoft.TeamFoundation.Git.Controls.ISccUIService, Microsoft.TeamFoundation.Git.Controls, Version = " +
                dte + ".0.0.0, Culture = neutral, PublicKeyToken = b03f5f7f11d50a3a");
            return t.GetMethod("CheckoutBranchAsync", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(
                GetSccServiceProvider().GetService(t), new object[] { GetActiveRepositoryPath(), branch, false }) as System.Threading.Tasks.Task;
        }

        private object GetActiveRepository()
        {
            object r = GetProperty(GetIGitExt(), "ActiveRepositories");
            // Indexed dynamically, so an empty collection throws here.
            return ((dynamic)r)[0];
        }

        private string GetDTEVersion()
        {
            // Keeps the first two characters; for example "15.0" gives "15", and the assembly
            // version becomes 15.0.0.0.
            return vs.GetDTE().Version.Substring(0, 2);
        }

        private object GetIGitExt()
        {
            Type t = Type.GetType("Microsoft.VisualStudio.TeamFoundation.Git.Extensibility.IGitExt, Microsoft.TeamFoundation.Git.Provider, Version = " +
                GetDTEVersion() + ".0.0.0, Culture = neutral, PublicKeyToken = b03f5f7f11d50a3a");
            return vs.GetService(t);
        }

        private IServiceProvider GetSccServiceProvider()
        {
            Type type = Type.GetType("Microsoft.TeamFoundation.Git.CoreServices.SccPrivateService, Microsoft.TeamFoundation.Git.CoreServices, Version = " +
                GetDTEVersion() + ".0.0.0, Culture = neutral, PublicKeyToken = b03f5f7f11d50a3a");
            FieldInfo field = type.GetField("m_serviceHost", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field.GetValue(GetIGitExt()) as IServiceProvider;
        }

        private object GetProperty(object o, string name)
        {
            return o.GetType().GetProperty(name).GetValue(o, null);
        }

        private string GetActiveRepositoryPath()
        {
            return GetProperty(GetActiveRepository(), "RepositoryPath") as string;
        }

        private VSServices vs;
    }
}
