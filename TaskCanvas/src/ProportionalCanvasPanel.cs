/*
 * Lays out blocks in side-by-side columns and shares each column's height among its blocks
 * according to their WindowState. A list of columns, each ordered top to bottom, mirrors Children;
 * Add, Remove and Move update both and rebalance so column lengths stay close. On arrange, the
 * column count follows from the width and the columns are rebuilt when it changes. Each column
 * then gives its spare height to its maximized or normal blocks or, when they do not fit, caps the
 * tallest at a shared cut-off height.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TaskCanvas
{
	public class ProportionalCanvasPanel : Panel
	{
		public class Settings
		{
			public double minElementHeight;
			public double minElementWidth;
			public double verticalPadding;
			public double horizontalPadding;
			/// <summary>
			/// Width each column needs when the column count is chosen; minElementWidth only clamps
			/// the panel's own size.
			/// </summary>
			public double minRequiredColumnWidth;

            public Settings(double minElementHeight, double minElementWidth, double verticalPadding,
                            double horizontalPadding, double minRequiredColumnWidth)
			{
				this.minElementHeight = minElementHeight;
				this.minElementWidth = minElementWidth;
				this.verticalPadding = verticalPadding;
				this.horizontalPadding = horizontalPadding;
				this.minRequiredColumnWidth = minRequiredColumnWidth;
			}
        }

		public ProportionalCanvasPanel(Settings settings)
		{
			this.settings = settings;
			columns = new List<List<IProportionalCodeBlock>>();			
		}

		public void Add(IProportionalCodeBlock codeBlock)
		{
			if (columns.Count == 0)
				columns.Add(new List<IProportionalCodeBlock>());
			// Ties go to the first column, so with columns of 2, 1 and 1 blocks the new block
			// lands in the second.
			AddToShortestColumn(codeBlock);
			Children.Add(codeBlock as UIElement);
		}

		public void Remove(IProportionalCodeBlock codeBlock)
		{
			foreach (var column in columns) 
			{
				if (column.Contains(codeBlock))
				{
					column.Remove(codeBlock);
					// Rebalances once: if some column now has at least two more blocks than this
					// one, its last block moves here.
					MoveToFreeColumn(column);
					break;
				}
			}
			Children.Remove(codeBlock as UIElement);
		}

		public void Clear()
		{
			columns.Clear();
			Children.Clear();
		}

		public void Move(IProportionalCodeBlock sourceBlock, IProportionalCodeBlock targetBlock)
		{
			List<IProportionalCodeBlock> sourceColumn = null;
			List<IProportionalCodeBlock> targetColumn = null;
			foreach (var column in columns)
			{
				if (column.Contains(sourceBlock))
					sourceColumn = column;
				if (column.Contains(targetBlock))
					targetColumn = column;
			}

			if (sourceColumn == null || targetColumn == null)
				return;

			// The index is taken before the source is removed. Within one column [A, B, C], moving
			// A onto C gives [B, C, A], while moving C onto A gives [C, A, B].
			int targetIndex = targetColumn.IndexOf(targetBlock);

			sourceColumn.Remove(sourceBlock);
			targetColumn.Insert(targetIndex, sourceBlock);

			if (sourceColumn.Count == 0)
				MoveToFreeColumn(sourceColumn);

			InvalidateMeasure();
		}

		public void MoveToTop(IProportionalCodeBlock sourceBlock)
		{
			IProportionalCodeBlock targetBlock = columns[0][0];
			if (sourceBlock != targetBlock)
				Move(sourceBlock, targetBlock);
		}

		public int ComparePositions(IProportionalCodeBlock lhs, IProportionalCodeBlock rhs)
		{
			// Positions are compared in row-by-row order, and a block found in no column gets
			// index -1 and sorts first.
			List<IProportionalCodeBlock> blocks = GetExistingBlocks();
			return blocks.IndexOf(lhs).CompareTo(blocks.IndexOf(rhs));
		}

		private void RebuildColumns(int newColumnsCount)
		{
			// Refilling the shortest column, first on ties, from the row-by-row list keeps that
			// order: a single column [A, B, C] rebuilt into two becomes [A, C] and [B].
			List<IProportionalCodeBlock> blocks = GetExistingBlocks();
			columns.Clear();
			for (int i = 0; i < newColumnsCount; ++i)
				columns.Add(new List<IProportionalCodeBlock>());
			foreach (IProportionalCodeBlock block in blocks)
				AddToShortestColumn(block);
		}

		private List<IProportionalCodeBlock> GetExistingBlocks()
		{
			List<IProportionalCodeBlock> blocks = new List<IProportionalCodeBlock>();
			bool isAnyColumnLonger;
			// Walks row index i across all columns, so [[A, B], [C]] yields A, C, B; the loop
			// stops at the first row where no column has a block.
			int i = 0;
			do
			{
				isAnyColumnLonger = false;
				foreach (List<IProportionalCodeBlock> column in columns)
				{
					if (column.Count > i)
					{
						isAnyColumnLonger = true;
						blocks.Add(column[i]);
					}
				}
				++i;
			} while (isAnyColumnLonger);
			return blocks;
		}

		private void AddToShortestColumn(IProportionalCodeBlock codeBlock)
		{
			List<IProportionalCodeBlock> targetColumn = null;
			foreach (var column in columns)
			{
				if (targetColumn == null || column.Count < targetColumn.Count)
					targetColumn = column;
			}
			targetColumn.Add(codeBlock);
		}

		private void MoveToFreeColumn(List<IProportionalCodeBlock> targetColumn)
		{
			List<IProportionalCodeBlock> longestColumn = null;
			foreach (var column in columns)
			{
				// Only a column at least two longer qualifies, and the >= lets a later column of
				// equal length win. Example: lengths 3 and 1 become 2 and 2.
				if (column.Count - targetColumn.Count >= 2 &&
					(longestColumn == null || column.Count >= longestColumn.Count))
					longestColumn = column;
			}
			if (longestColumn != null)
			{
				IProportionalCodeBlock lastBlock = longestColumn[longestColumn.Count - 1];
				longestColumn.Remove(lastBlock);
				targetColumn.Add(lastBlock);
			}
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			try
			{
				// Each block is measured against one unit less than the minimum size; the panel's
				// desired size comes from CalculateDesiredSize, not from its children.
				foreach (List<IProportionalCodeBlock> column in columns)
				{
					foreach (IProportionalCodeBlock codeBlock in column)
					{
						(codeBlock as UIElement).Measure(new Size(settings.minElementWidth - 1, settings.minElementHeight - 1));
					}
				}
				return CalculateDesiredSize(availableSize);
			}
			catch (Exception e)
			{
				ExceptionHandler.UnhandledException(e);
			}
			return availableSize;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			try
			{
				Size desiredSize = CalculateDesiredSize(finalSize);

				int columnsCount = NumberOfColumns(desiredSize.Width);
				// Zero only when the panel has no children, and then nothing is arranged.
				if (columnsCount == 0)
					return desiredSize;
				if (columnsCount != columns.Count)
					RebuildColumns(columnsCount);

				// Example: width 2000 with two columns and padding 10 gives (2000 - 10) / 2 = 995,
				// so the second column starts at 995 + 10 = 1005.
				double columnWidth = (desiredSize.Width - TotalHorizontalPadding(columnsCount)) / columnsCount;

				int currentColumn = 0;
				double offsetX = 0;
				foreach (var column in columns)
				{
					// Blocks with a free space available.

					double freeSpace = GetFreeSpace(column, finalSize.Height);					
					// Negative free space means the column overflows, so no share is handed out
					// and the cut-off height is used instead.
					double additionalSpace = freeSpace >= 0 ? CalculateAdditionalSpace(column, freeSpace) : 0;

					// Blocks with a cut off.

					double cutOffHeight = freeSpace < 0 ? FindCutOffHeight(column, -freeSpace) : 0;

					double elementHeight;

					double offsetY = 0;
					double paddingY = 0;
					foreach (IProportionalCodeBlock codeBlock in column)
					{
						elementHeight = CalculateBlockHeight(column, codeBlock, freeSpace, additionalSpace, cutOffHeight);

						Rect rect = new Rect(currentColumn * columnWidth + offsetX, offsetY + paddingY, columnWidth, elementHeight);
						(codeBlock as UIElement).Arrange(rect);

						offsetY += elementHeight;
						paddingY += settings.verticalPadding;
					}

					++currentColumn;
					offsetX += settings.horizontalPadding;
				}

				return desiredSize;
			}
			catch (Exception e)
			{
				ExceptionHandler.UnhandledException(e);
			}
			return finalSize;
		}

		private double CalculateAdditionalSpace(List<IProportionalCodeBlock> column, double freeSpace)
		{
			int freeSpaceSharingBlocksCount;
			// Maximized blocks share all free space.
			if (BlocksInState(column, WindowState.Maximized) > 0)
				freeSpaceSharingBlocksCount = BlocksInState(column, WindowState.Maximized);
			// Otherwise normal blocks share all free space.
			else if (BlocksInState(column, WindowState.Normal) > 0)
				freeSpaceSharingBlocksCount = BlocksInState(column, WindowState.Normal);
			// If there's no block requesting more space, all free space is distributed between all blocks.
			else
				freeSpaceSharingBlocksCount = column.Count;
			return freeSpace / freeSpaceSharingBlocksCount;
		}

		private double CalculateBlockHeight(List<IProportionalCodeBlock> column, IProportionalCodeBlock codeBlock,
			double freeSpace, double additionalSpace, double cutOffHeight)
		{
			double elementHeight;
			// With free space, these heights equal what GetFreeSpace counted plus the share, so
			// the column fills the height exactly. Example: height 1000, a normal block with
			// content 300, a minimized block, minimum 120 and padding 10 give free space 570, so
			// the blocks get 870 and 120.
			if (freeSpace >= 0)
			{
				if (BlocksInState(column, WindowState.Maximized) > 0)
				{
					if (codeBlock.GetState() == WindowState.Maximized)
						elementHeight = settings.minElementHeight + additionalSpace;
					else
						elementHeight = settings.minElementHeight;
				}
				else if (BlocksInState(column, WindowState.Normal) > 0)
				{
					if (codeBlock.GetState() == WindowState.Minimized)
						elementHeight = settings.minElementHeight;
					else
						elementHeight = MinContentHeight(codeBlock) + additionalSpace;
				}
				else
				{
					elementHeight = settings.minElementHeight + additionalSpace;
				}
			}
			else
			{
				elementHeight = Math.Min(MinContentHeightInColumn(codeBlock, column), cutOffHeight);
			}
			return elementHeight;
		}

		private Size CalculateDesiredSize(Size availableSize)
		{
			return new Size(Math.Max(availableSize.Width, settings.minElementWidth),
				Math.Max(availableSize.Height, settings.minElementHeight));
		}

		private int BlocksInState(List<IProportionalCodeBlock> column, WindowState state)
		{
			int blocksInState = 0;
			foreach (IProportionalCodeBlock codeBlock in column)
			{
				if (codeBlock.GetState() == state)
					blocksInState += 1;
			}
			return blocksInState;
		}

		private double GetFreeSpace(List<IProportionalCodeBlock> column, double height)
		{
			double occupiedSpace = 0;
			foreach (IProportionalCodeBlock codeBlock in column)
			{
				// When any block is maximized, every block counts at the minimum height. Otherwise
				// minimized blocks count at the minimum and the rest count at their content
				// height.
				occupiedSpace += (BlocksInState(column, WindowState.Maximized) > 0 ||
							codeBlock.GetState() == WindowState.Minimized) ?
								settings.minElementHeight : MinContentHeight(codeBlock);
			}
			return height - occupiedSpace - TotalVerticalPadding(column);
		}

		private double FindCutOffHeight(List<IProportionalCodeBlock> column, double extraSpace)
		{
			// The start saving of -1 is beaten by the tallest block, which saves 0 and counts at
			// least itself, so the division below has a divisor of at least 1 for a non-empty
			// column.
			CutOffInfo cutOffInfo = new CutOffInfo(0, 0, -1);
			foreach (IProportionalCodeBlock block in column)
			{
				double height = MinContentHeightInColumn(block, column);
				CutOffInfo info = CalculateCutOffSavings(column, height);
				if (info.spaceSaved <= extraSpace && info.spaceSaved > cutOffInfo.spaceSaved)
					cutOffInfo = info;
			}
			// Takes the largest saving that stays within the overflow, then lowers the cut-off
			// evenly over the capped blocks, but not below the minimum. Example: heights 600, 400
			// and 200 overflow 1000 with padding 10 by 220; cutting at 400 saves 200, so the
			// cut-off is 400 - 20 / 2 = 390.
			return Math.Max(cutOffInfo.height - (extraSpace - cutOffInfo.spaceSaved) /
				cutOffInfo.codeBlocksAbove, settings.minElementHeight);
		}

		// Calculates cut off height and savings in a single column only.
		private CutOffInfo CalculateCutOffSavings(List<IProportionalCodeBlock> column, double height)
		{
			CutOffInfo info = new CutOffInfo(height, 0, 0);
			foreach (IProportionalCodeBlock codeBlock in column)
			{
				// Blocks at or above the candidate height are the ones it would cap, and each one
				// saves the amount by which it exceeds that height.
				if (MinContentHeightInColumn(codeBlock, column) >= height)
				{
					info.codeBlocksAbove += 1;
					info.spaceSaved += MinContentHeightInColumn(codeBlock, column) - height;
				}
			}
			return info;
		}

		/// <summary>
		/// A maximized block claims its content height; a minimized block claims the minimum unless
		/// every block in the column is minimized. A normal block claims the minimum when the
		/// column has a maximized block, and otherwise claims its content height.
		/// </summary>
		private double MinContentHeightInColumn(IProportionalCodeBlock codeBlock, List<IProportionalCodeBlock> column)
		{
			if (codeBlock.GetState() == WindowState.Maximized)
				return MinContentHeight(codeBlock);
			if (codeBlock.GetState() == WindowState.Minimized)
			{
				if (BlocksInState(column, WindowState.Minimized) != column.Count)
					return settings.minElementHeight;
				else
					return MinContentHeight(codeBlock);
			}
			if (BlocksInState(column, WindowState.Maximized) > 0)
				return settings.minElementHeight;
			return MinContentHeight(codeBlock);
		}

		private double MinContentHeight(IProportionalCodeBlock codeBlock)
		{
			return Math.Max(codeBlock.GetContentHeight(), settings.minElementHeight);
		}

		private double TotalVerticalPadding(List<IProportionalCodeBlock> column)
		{
			if (column.Count < 2)
				return 0;
			// Gaps sit only between blocks, so 3 blocks with padding 10 need 20.
			return (column.Count - 1) * settings.verticalPadding;
		}

		private double TotalHorizontalPadding(int numberOfColumns)
		{
			if (numberOfColumns < 2)
				return 0;
			return (numberOfColumns - 1) * settings.horizontalPadding;
		}

		// Defines the numbers of columns we have space for.
		private int NumberOfColumns(double windowWidth)
		{
			// Example: width 2000 with 900 required gives 2; any width below 900 still gives 1,
			// and a single child caps the result at 1.
			int count = (int)Math.Floor(windowWidth / settings.minRequiredColumnWidth);
			if (count == 0)
				count = 1;

			// We can't have more columns than we have blocks.
			return Math.Min(count, Children.Count);
		}

		Settings settings;

		/// <summary>
		/// Each inner list is one column ordered top to bottom; together the lists hold the same
		/// blocks as Children.
		/// </summary>
		List<List<IProportionalCodeBlock>> columns;

		private class CutOffInfo
		{
			public double height;
			public int codeBlocksAbove;
			// How much space we save by cutting blocks off at 'height'.
			public double spaceSaved;

            public CutOffInfo(double height, int codeBlocksAbove, double spaceSaved)
			{
				this.height = height;
				this.codeBlocksAbove = codeBlocksAbove;
				this.spaceSaved = spaceSaved;
			}
        }
	}
}
