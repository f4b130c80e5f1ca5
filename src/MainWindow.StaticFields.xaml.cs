/*
 * Holds the window's shared static data: the image extensions that need Magick.NET to decode, a
 * table of gradient colour pairs for demo placeholders, and two dependency properties. The
 * extension set ignores case, so ".HEIC" also matches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MediaDevices;

namespace Transfero
{
    public partial class MainWindow : Window
    {
        // Image formats that need Magick.NET to decode.
        private static readonly HashSet<string> MagickOnlyExt = new(StringComparer.OrdinalIgnoreCase)
            { ".heic", ".heif", ".dng", ".tif", ".tiff", ".webp" };

        /// <summary>
        /// Registered with a default of 152.0 and no change callback, so a new value reaches the
        /// window only through bindings or reads of TileSize.
        /// </summary>
        public static readonly DependencyProperty TileSizeProperty =
            DependencyProperty.Register(nameof(TileSize), typeof(double), typeof(MainWindow),
                new PropertyMetadata(152.0));

        // Gradient palettes for the demo-mode placeholders.
        private static readonly (Color A, Color B)[] DemoPalette =
        {
            (Color.FromRgb(10, 132, 255), Color.FromRgb(3, 43, 92)),
            (Color.FromRgb(124, 58, 237), Color.FromRgb(42, 16, 82)),
            (Color.FromRgb(212, 175, 55), Color.FromRgb(74, 56, 14)),
            (Color.FromRgb(48, 209, 88), Color.FromRgb(11, 61, 30)),
            (Color.FromRgb(255, 159, 10), Color.FromRgb(87, 48, 2)),
            (Color.FromRgb(100, 210, 255), Color.FromRgb(15, 61, 82)),
            (Color.FromRgb(255, 55, 95), Color.FromRgb(82, 14, 32)),
            (Color.FromRgb(216, 216, 220), Color.FromRgb(58, 58, 64))
        };

        /// <summary>
        /// WPF runs the callback only when the effective value changes, and it redraws that
        /// window's ring through UpdateRingArcs. The name is a literal string, so it must stay
        /// equal to the wrapper property's name.
        /// </summary>
        public static readonly DependencyProperty RingProgressProperty =
            DependencyProperty.Register("RingProgress", typeof(double), typeof(MainWindow),
                new PropertyMetadata(0.0, (d, _) => ((MainWindow)d).UpdateRingArcs()));
    }
}
