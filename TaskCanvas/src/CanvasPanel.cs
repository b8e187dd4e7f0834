using System;
using System.Windows;
using System.Windows.Controls;


namespace TaskCanvas
{
    class CanvasPanel : Panel
    {
        const int minElementHeight = 100;
        const int minElementWidth = 200;
        const int verticalPadding = 10;
        const int horizontalPadding = 10;

        // Internal minimum width we desire for a column of tasks
        const int minRequiredColumnWidth = 900;

        protected override Size MeasureOverride(Size availableSize)
        {
            try
            {
                if (Children != null && Children.Count > 0)
                {
                    // Pick a minimum task element size because we are going to overpower it's size with our fixed minimum sizes anyway
                    foreach (var child in Children)
                    {
                        ((UIElement)child).Measure(new System.Windows.Size(minElementWidth-1, minElementHeight-1));
                    }

                    int rows = NumberOfRows(availableSize.Width);
                    int columns = NumberOfColumns(availableSize.Width);

                    var measurements = availableSize;

                    // Our desired size is the largest of available size and our minimum (optimal) size which is calculatd from our minimum task element sizes
                    measurements.Height = Math.Max(measurements.Height, minElementHeight * rows + TotalVerticalPadding(rows));
                    measurements.Width = Math.Max(measurements.Width, minElementWidth * columns + TotalHorizontalPadding(columns));

                    return measurements;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.UnhandledException(ex);
            }

            return availableSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            try
            {
                if (Children != null && Children.Count > 0)
                {
                    int rows = NumberOfRows(finalSize.Width);
                    int columns = NumberOfColumns(finalSize.Width);
                    int elementHeight = Math.Max(((int)finalSize.Height - TotalVerticalPadding(rows)) / rows, minElementHeight);
                    int elementWidth = Math.Max(((int)finalSize.Width - TotalHorizontalPadding(columns)) / columns, minElementWidth);

                    // Arrange elements in a matrix, top to bottom and left to right, with padding between preceding and succeeding elements
                    int verticalOffset = 0;
                    int horizontalOffset = 0;
                    int row = 0;
                    int column = 0;
                    foreach (UIElement element in Children)
                    {
                        Rect rect = new Rect(column * elementWidth + horizontalOffset, row * elementHeight + verticalOffset, elementWidth, elementHeight);
                        element.Arrange(rect);

                        column++;
                        if (column >= columns)
                        {
                            column = 0;
                            row++;
                            verticalOffset += verticalPadding;
                            horizontalOffset = 0;
                        }
                        else
                        {
                            horizontalOffset += horizontalPadding;
                        }
                    }

                    return new Size(elementWidth * columns + TotalHorizontalPadding(columns), elementHeight * rows + TotalVerticalPadding(rows));
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.UnhandledException(ex);
            }

            return finalSize;
        }

        private int TotalVerticalPadding(int numberOfRows)
        {
            if (numberOfRows < 2)
                return 0;

            return (numberOfRows - 1) * verticalPadding;
        }

        private int TotalHorizontalPadding(int numberOfColumns)
        {
            if (numberOfColumns < 2)
                return 0;

            return (numberOfColumns - 1) * horizontalPadding;
        }

        private int NumberOfColumns(double windowWidth)
        {
            // Number of columns is such that we try to accomodate as many as possible on the window, on the condition that each column has a required minimum width foar our tasks
            // If we are not able to accomodate even one task element per cloumn in the window (as is in the case when the window width is smaller than the minimum width for a column), then we still return a non-zero value for a column, which is 1
            int numberOfColumnsOnScreenWidth = (int)Math.Floor(windowWidth / minRequiredColumnWidth);
            int columns = numberOfColumnsOnScreenWidth == 0 ? 1 : numberOfColumnsOnScreenWidth;
            
            // If number of columns are less than number of tasks, then the column count is less than the count of tasks
            // But if the count of tasks is less than the columns, then the number of tasks is the column count
            return Math.Min(columns, Children.Count);
        }

        private int NumberOfRows(double windowWidth)
        {
            if (Children.Count == 0) return 0;

            return (int)Math.Ceiling((double)Children.Count / (double)NumberOfColumns(windowWidth));
        }
    }
}
