/*
 * Small carrier types and a form for the search UI: the position, size and context flag for
 * showing the advanced search window, a form that opens without taking focus, and a request to set
 * selected tree nodes.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using LordaRio.UI.Controls;
using LordaRio.ServiceClasses;

using System.Timers;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// SpecificSearchId is the only mutable field. It stays null unless the four-argument
    /// constructor sets it or it is assigned later.
    /// </summary>
    class AdvancedSearchShowProps
    {
        public readonly Point Location;
        public readonly Size Size;
        public readonly bool IsContext;
        public object SpecificSearchId;

        public AdvancedSearchShowProps(Point location, Size size, bool isContext)
        {
            Location = location;
            Size = size;
            IsContext = isContext;
        }

        public AdvancedSearchShowProps(Point location, Size size, bool isContext, object searchId)
        {
            Location = location;
            Size = size;
            IsContext = isContext;
            SpecificSearchId = searchId;
        }
    }


    class AdvancedSearchForm : Form
    {
        /// <summary>
        /// Returning true lets the form appear without taking keyboard focus from the window that
        /// is active at that moment.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }
    }

    class SetSelectedNodesParams
    {
        public readonly bool SaveCurrentSelection;
        public readonly List<UGTreeNode> SelectedNodes;

        public SetSelectedNodesParams(bool saveCurrentSelection, List<UGTreeNode> selectedNodes)
        {
            SaveCurrentSelection = saveCurrentSelection;
            // The caller's list reference is stored as given, so later changes to that list show
            // through SelectedNodes.
            SelectedNodes = selectedNodes;
        }
    }
}
