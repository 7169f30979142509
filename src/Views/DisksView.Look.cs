/*
 * Pairs optional picture levels and colour settings into one value for the disks view, and reports
 * whether the pair does nothing.
 */
using ArchiveTools.Shared.Processing;

using DiskScan.Disks;

using Serilog;

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace DiskScan.Views
{
    public partial class DisksView : UserControl
    {
        // The levels and colour settings that make up one look of a page.
        private readonly record struct Look(PictureLevels? Levels, ColourSettings? Colours)
        {
            /// <summary>
            /// True only when each part is null or reports IsNone itself, so null levels with
            /// none-colours count as none, but any single active part makes the whole look active.
            /// </summary>
            public bool IsNone => (Levels is null || Levels.IsNone) && (Colours is null || Colours.IsNone);
        }
    }
}
