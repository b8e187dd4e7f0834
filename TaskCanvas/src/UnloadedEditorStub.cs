/*
 * A label that displays the fixed text Unloaded.
 */
using System.Windows.Controls;

namespace TaskCanvas
{
	class UnloadedEditorStub : Label
	{
		public UnloadedEditorStub()
		{
			Content = "Unloaded";
		}
	}
}
