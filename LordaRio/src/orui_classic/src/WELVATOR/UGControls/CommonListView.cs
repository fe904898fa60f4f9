/*
 * Keeps one chosen ListView column stretched to fill the width left over by the other columns.
 * InitializeColumnAutoSize records the column and its minimum width, hooks the resize and
 * column-width events once, and fits the column at once. Each change in control width starts a
 * background thread whose only work is to send SetNewColumnWidth back to the UI thread with
 * Invoke. SkipColumnWidthChanged is raised around these programmatic resizes, so the column-width
 * handler treats only user drags as a new minimum.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using LordaRio.ServiceClasses;

namespace orui_classic.src.WELVATOR.UGControls;

public class CommonListView : ListView
{
    private ColumnHeader _autoSizeColumn;

    private int _previousListSize;

    private bool _initialized;

    /// <summary>
    /// Stays -1 until InitializeColumnAutoSize sets it. After that, a user resize of the auto
    /// column replaces it.
    /// </summary>
    private int _minColumnWidth = -1;

    public bool SkipColumnWidthChanged;

    public void InitializeColumnAutoSize(ColumnHeader autoSizeColumnHeader, int minSize)
    {
        try
        {
            _previousListSize = base.Width;
            _autoSizeColumn = autoSizeColumnHeader;
            _minColumnWidth = minSize;
            // The flag keeps repeated initialisation from subscribing the handlers twice, while
            // column and minimum are still updated.
            if (!_initialized)
            {
                base.SizeChanged += CommonListView_SizeChanged;
                base.ColumnWidthChanged += CommonListView_ColumnWidthChanged;
            }

            _initialized = true;
            SetNewColumnWidth(widthIncrease: true, setInitialWidth: true);
        }
        catch (Exception ex)
        {
            SkipColumnWidthChanged = false;
            Log(LogType.Error, "InitializeColumnAutoSize Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    private void CommonListView_SizeChanged(object sender, EventArgs e)
    {
        bool widthIncrease;
        try
        {
            if (base.Width == _previousListSize)
            {
                return;
            }

            widthIncrease = base.Width > _previousListSize;
            _previousListSize = base.Width;
            new Thread((ThreadStart)delegate
            {
                SetNewColumnWidth(widthIncrease);
            })
            {
                IsBackground = true
            }.Start();
        }
        catch (Exception ex)
        {
            SkipColumnWidthChanged = false;
            Log(LogType.Error, "CommonListView_SizeChanged Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    private void SetNewColumnWidth(bool widthIncrease, bool setInitialWidth = false)
    {
        Invoke(new MethodInvoker(delegate
        {
            int columnsWidth = 0;
            foreach (ColumnHeader column in Columns)
            {
                columnsWidth += column.Width;
            }

            // Example: a client width of 500, columns totalling 300 and a scrollbar of 17 give
            // freeSpace = 500 - 300 - 17 - 6 = 177, so on growth the auto column widens by 177.
            int freeSpace = base.ClientSize.Width - columnsWidth - SystemInformation.VerticalScrollBarWidth - 6;
            SkipColumnWidthChanged = true;
            // On the initial call both branches are allowed, so the column is fitted whichever way
            // the space falls.
            if ((widthIncrease | setInitialWidth) && freeSpace > 0)
            {
                _autoSizeColumn.Width += freeSpace;
            }
            else if ((!widthIncrease | setInitialWidth) && freeSpace < 0)
            {
                // Shrinking reduces the column by the overflow but not below the minimum. Width
                // 200, freeSpace -50 and minimum 120 give 150; with minimum 180 the result is 180.
                // A result not below the current width is ignored, so this branch never widens the
                // column.
                int newWidth = ((_autoSizeColumn.Width + freeSpace > _minColumnWidth) ? (_autoSizeColumn.Width + freeSpace) : _minColumnWidth);
                if (newWidth < _autoSizeColumn.Width)
                {
                    _autoSizeColumn.Width = newWidth;
                }
            }

            SkipColumnWidthChanged = false;
        }));
    }

    private void CommonListView_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
    {
        try
        {
            if (!SkipColumnWidthChanged && base.Columns[e.ColumnIndex] == _autoSizeColumn)
            {
                _minColumnWidth = _autoSizeColumn.Width;
            }
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "CommonListView_ColumnWidthChanged Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    private void Log(LogType type, string text)
    {
        Logger.Log(type, string.Format("[{0}]{1}", "CommonListView", text), writeFile: false);
    }
}
