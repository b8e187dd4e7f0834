/*
 * Contract exposing a block's content height and its WPF window state.
 */
using System.Windows;

namespace TaskCanvas
{
    public interface IProportionalCodeBlock
    {
        double GetContentHeight();

        WindowState GetState();
    }
}
