// Stand-in for LibVLCSharp.WPF's VideoView, used where that package can't be had (builds off Windows).
// It renders no video: it only holds the player and shows its content (the overlay) like any ContentControl.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
