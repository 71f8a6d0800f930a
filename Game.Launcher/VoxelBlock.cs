/*
 * The frame MainWindow puts around its account and web panels: a dark, square-edged block with a
 * thin lighter edge, so the light text set on the panels' contents stays readable. It holds one
 * child, like any Border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Game.Launcher;

/// <summary>A square dark block around one child; MainWindow shows and hides it by its Visibility.</summary>
public sealed class VoxelBlock : Border
{
    public VoxelBlock()
    {
        Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x24));
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x44));
        BorderThickness = new Thickness(1);
        Padding = new Thickness(12);
    }
}
