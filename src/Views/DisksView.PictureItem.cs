/*
 * Scans a listed picture for disk frames, caches them in _found and relists the disks, but drops
 * the result if the project root changed during the await. SetKeepBackground copies a picture's
 * frames into the job on first edit, flips one frame's flag, mirrors it into _sheets and redraws
 * the side. PictureItem is a list row whose mark prefers a hand-set value over a read one, and
 * which notifies bindings when its work state changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DiskScan.Disks;
using DiskScan.Processing;

namespace DiskScan.Views;

/// <summary>
/// List every disk: its sides, picture by picture.
/// </summary>
public partial class DisksView : UserControl
{
    internal enum DiskSide
    {
        Front,
        Back,
        Spine,
        Label,
        SleeveFront,
        SleeveBack,
        Sleeve,
        LabelOwn,
        LabelSpineOwn,
        LabelBackOwn,
        LabelFound,
        LabelBackFound,
    }

    internal enum PieceSlot
    {
        Front,
        Back,
        Spine,
        SleeveFront,
        SleeveBack,
        Label,
        LabelSpine,
        LabelBack,
    }

    /// <summary>Finds the disks on a picture the shell lists and nothing has found yet; lists them when the project is still the same one.</summary>
    private async Task FindFramesAsync(string name, string root)
    {
        // Pictures whose frames are already known, or which the shell doesn't list (names compared
        // case-insensitively), are not scanned again.
        if (KnownFrames(name) != null
            || Shell == null
            || !Shell.Pictures.Contains(name, StringComparer.OrdinalIgnoreCase))
            return;
        using (Reading(name))
        {
            var found = await Find(RootPictures.Full(root, name), true);
            // Root can change while Find is awaited; returning here keeps an old project's frames
            // out of the new project's cache and list.
            if (Root != root)
                return;
            _found[name] = found.Frames;
            ListDisks();
        }
    }

    /// <summary>Keeps a found disk whole, or removes its background, and shows the side again.</summary>
    private async void SetKeepBackground(FrameRef frame, bool keep)
    {
        if (!_job.Scans.TryGetValue(frame.Scan, out var disks))
            _job.Scans[frame.Scan] = disks = new PictureDisks();
        // On the first edit the job gets copies of the sheet's frames, so changing the job's frame
        // never changes the sheet's objects.
        disks.Frames ??= _sheets[frame.Scan].Frames.Select(f => f.Copy()).ToList();
        if (disks.Frames[frame.Index].KeepBackground == keep)
            return;
        disks.Frames[frame.Index].KeepBackground = keep;
        // The sheet is replaced with fresh copies of the job's frames, so it shows the new flag
        // without sharing frame objects with the job.
        _sheets[frame.Scan] = _sheets[frame.Scan] with { Frames = [.. disks.Frames.Select(f => f.Copy())] };

        var title = ViewTitle.Text;
        // If _shown is 4, this redraw is expected to make it 5; if another showing pushed it to 6,
        // the status is left alone.
        var shown = _shown + 1;
        await ShowSideAsync(true);
        if (_shown == shown)
            Status = keep ? title + " is kept whole." : title + " has its background removed.";
    }
}

public sealed class PictureItem : INotifyPropertyChanged
{
    private PictureWork _work;

    public required string Name { get; init; }

    public PictureMark? Read { get; init; }

    public PictureMark? ByHand { get; init; }

    public PictureMark? Mark => ByHand ?? Read;

    public bool IsMarked => Mark is PictureMark.Disks or PictureMark.Label or PictureMark.Sleeve;

    /// <summary>
    /// The dot uses Read, not ByHand, and only shows while Work is None.
    /// </summary>
    public Visibility DotVisibility
        => Work == PictureWork.None && Read is PictureMark.Disks or PictureMark.Label or PictureMark.Sleeve
            ? Visibility.Visible
            : Visibility.Hidden;

    public PictureWork Work
    {
        get => _work;
        set
        {
            if (_work == value)
                return;
            _work = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Work)));
            // DotVisibility is computed from Work, so bindings to it must be told as well.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DotVisibility)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public double TextOpacity => IsMarked ? 1.0 : 0.6;

    public string Kind
    {
        get
        {
            var kind = Mark switch
            {
                PictureMark.Disks => "disks",
                PictureMark.Label => "label",
                PictureMark.Sleeve => "sleeve",
                PictureMark.None => "not a disk",
                _ => "",
            };
            // A hand mark of None yields "not a disk" with no "by hand" suffix.
            if (ByHand.HasValue && ByHand != PictureMark.None)
                return kind + ", by hand";
            return kind;
        }
    }

    public string Group { get; set; } = "";
}
