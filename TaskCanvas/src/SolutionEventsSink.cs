/*
 * Turns Visual Studio solution, background-load and folder callbacks into plain C# events that
 * other code can subscribe to. Each callback that has a matching event raises it, either with no
 * arguments or with the real project hierarchy for project load and unload. Any exception thrown
 * by a subscriber is passed to ExceptionHandler.UnhandledException. Callbacks without an event
 * just return S_OK, and the query callbacks leave their cancel flags untouched, so a close or
 * unload is never vetoed from here.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;


namespace TaskCanvas
{
    class SolutionEventsSink: IVsSolutionEvents, IVsSolutionLoadEvents, IVsSolutionEvents7
    {
        /// <summary>
        /// Events stay null until something subscribes; every raise uses ?.Invoke, so a callback
        /// with no subscribers does nothing.
        /// </summary>
        public event EventHandler AfterCloseSolution;
        public event EventHandler AfterOpenSolution;
        public event EventHandler BeforeCloseSolution;
        public event EventHandler AfterBackgroundSolutionLoadComplete;
        public event ProjectEventHandler BeforeUnloadProject;
        public event ProjectEventHandler AfterLoadProject;
        public event EventHandler AfterCloseFolder;
        public event EventHandler AfterOpenFolder;
        public event EventHandler BeforeCloseFolder;
        public event EventHandler AfterLoadAllDeferredProjects;

        /// <summary>
        /// Because this delegate is nested here, EventHandler inside this class means this
        /// parameterless delegate rather than System.EventHandler, so handlers attached to the
        /// events above take no sender or event arguments.
        /// </summary>
        public delegate void EventHandler();
        /// <summary>
        /// Handlers receive the hierarchy of the project being loaded or unloaded.
        /// </summary>
        public delegate void ProjectEventHandler(IVsHierarchy project);

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            // Exceptions are reported through ExceptionHandler instead of being thrown, and the
            // method still returns S_OK.
            try
            {
                AfterCloseSolution?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
            return VSConstants.S_OK;
        }

        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            try
            {
                // The real hierarchy is forwarded and the stub is dropped, so subscribers see the
                // loaded project itself.
                AfterLoadProject?.Invoke(pRealHierarchy);
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Returns S_OK without raising anything; project opens are observed only through
        /// OnAfterLoadProject.
        /// </summary>
        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            try
            {
                AfterOpenSolution?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// No event is raised for project closes; in this class, subscribers see a project going
        /// away only through BeforeUnloadProject or the solution close events.
        /// </summary>
        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            try
            {
                BeforeCloseSolution?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            try
            {
                // As with loading, the real hierarchy is passed, matching what AfterLoadProject
                // handed out for the same project.
                BeforeUnloadProject?.Invoke(pRealHierarchy);
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// pfCancel is left as the caller set it, so this sink never blocks closing a project; the
        /// same holds for the two query methods that follow.
        /// </summary>
        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterBackgroundSolutionLoadComplete()
        {
            try
            {
                AfterBackgroundSolutionLoadComplete?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
            return VSConstants.S_OK;
        }

        public int OnAfterLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeBackgroundSolutionLoadBegins()
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeOpenSolution(string pszSolutionFilename)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// An out parameter must be assigned before returning; false asks for the batch to load now
        /// rather than wait for the next idle time.
        /// </summary>
        public int OnQueryBackgroundLoadProjectBatch(out bool pfShouldDelayLoadToNextIdle)
        {
            pfShouldDelayLoadToNextIdle = false;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The IVsSolutionEvents7 callbacks return void, so there is no status code to return, and
        /// folderPath is not forwarded to subscribers.
        /// </summary>
        public void OnAfterOpenFolder(string folderPath)
        {
            try
            {
                AfterOpenFolder?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        public void OnBeforeCloseFolder(string folderPath)
        {
            try
            {
                BeforeCloseFolder?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        /// <summary>
        /// The empty body leaves pfCancel unchanged, so folder closing is never cancelled.
        /// </summary>
        public void OnQueryCloseFolder(string folderPath, ref int pfCancel)
        {
        }

        public void OnAfterCloseFolder(string folderPath)
        {
            try
            {
                AfterCloseFolder?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        public void OnAfterLoadAllDeferredProjects()
        {
            try
            {
                AfterLoadAllDeferredProjects?.Invoke();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }
    }
}
