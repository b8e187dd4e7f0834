/*
 * Shows an exception's full text in a modal message box, and creates NotSupportedException
 * instances for callers to throw.
 */
using System;
using System.Windows;

namespace TaskCanvas
{
  internal class ExceptionHandler
  {
    public static void UnhandledException(Exception e)
    {
      MessageBox.Show(e.ToString(), "[Task Canvas] Unhandled exception", MessageBoxButton.OK, MessageBoxImage.Hand);
    }

    public static Exception FailException()
    {
      return new NotSupportedException();
    }
  }
}
