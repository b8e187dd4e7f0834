/*
 * Holds one task's state: its code blocks, open document tabs, branch name and startup projects,
 * with the selected block and tab stored as list indices. Methods that add, remove or sort blocks
 * capture the selected block object first and look up its new index afterwards, so the selection
 * follows the same block when positions shift.
 */
using System;
using System.Collections.Generic;

namespace TaskCanvas
{
    /// <summary>
    /// Public fields and the parameterless constructor exist for XmlSerializer; that constructor
    /// leaves tabs null, so a task may have null tabs.
    /// </summary>
    public class Task
    {
        /// <summary>
        /// Used by XmlSerializer; selectedBlock and selectedTab keep their default of 0 here rather
        /// than -1 unless the file supplies values.
        /// </summary>
        public Task()
        {
            blocks = new List<ICodeBlock>();
        }

        public Task(string name_)
        {
            blocks = new List<ICodeBlock>();
            tabs = new List<DocumentTab>();
            name = name_;
            // -1 means nothing is selected; the getters treat any index outside the list as no
            // selection.
            selectedBlock = -1;
            selectedTab = -1;
        }

        public void AddBlock(ICodeBlock block)
        {
            ICodeBlock selected = GetSelectedBlock();

            blocks.Add(block);

            // If the previously selected block was null or is no longer in the list, IndexOf
            // returns -1 and the selection is cleared, so removing the selected block deselects
            // it.
            SelectBlock(selected);
        }

        public void RemoveBlock(ICodeBlock block)
        {
            ICodeBlock selected = GetSelectedBlock();

            blocks.Remove(block);

            SelectBlock(selected);
        }

        public void SwapBlocks(Task other)
        {
            // Only the block lists are exchanged; each task keeps its own selectedBlock, which now
            // indexes into the other list.
            var temp = blocks;
            blocks = other.blocks;
            other.blocks = temp;
        }

        public void SelectBlock(ICodeBlock block)
        {
            selectedBlock = blocks.IndexOf(block);
        }

        //access methods
        public string GetName()
        {
            return name;
        }

        public ICodeBlock GetSelectedBlock()
        {
            if (selectedBlock >= 0 && selectedBlock < blocks.Count)
            {
                return blocks[selectedBlock];
            }

            return null;
        }

        public void SetTabs(List<DocumentTab> tabs_, DocumentTab selected)
        {
            tabs = tabs_;
            if (tabs != null)
            {
                // IndexOf gives -1 when selected is null or not among the new tabs.
                selectedTab = tabs.IndexOf(selected);
            }
            else
            {
                selectedTab = -1;
            }
        }

        public void AddTab(DocumentTab tab)
        {
            if (tabs == null)
            {
                tabs = new List<DocumentTab>();
                // A freshly created list starts with no selected tab, and adding a tab never
                // selects it.
                selectedTab = -1;
            }

            tabs.Add(tab);
        }

        public void SetStartupProjects(List<string> projects)
        {
            startupProjects = projects;
            // GetStartupProjects returns the list only while this flag is true, so passing null
            // marks startup projects as unset.
            startupProjectsInitialized = (startupProjects != null);
        }

        public List<string> GetStartupProjects()
        {
            return startupProjectsInitialized ? startupProjects : null;
        }

        public void SetBranch(string branch)
        {
            this.branch = branch;
        }

        public string GetBranch()
        {
            return branch;
        }

        public List<DocumentTab> GetTabs()
        {
            return tabs;
        }

        public DocumentTab GetSelectedTab()
        {
            if (tabs == null)
            {
                return null;
            }

            if (selectedTab >= 0 && selectedTab < tabs.Count)
            {
                return tabs[selectedTab];
            }

            return null;
        }

        public List<ICodeBlock> GetBlocks()
        {
            return blocks;
        }

        public void SortBlocks(System.Collections.Generic.IComparer<ICodeBlock> comparer)
        {
            ICodeBlock selected = GetSelectedBlock();
            blocks.Sort(comparer);
            SelectBlock(selected);
        }

        public List<ICodeBlock> blocks;
        public List<DocumentTab> tabs;
        public string name;
        public int selectedBlock;
        public int selectedTab;
        public string branch;
        public List<string> startupProjects;
        public bool startupProjectsInitialized;
    }
}
