/*
 * Declares an empty part of the partial MainWindow class and MonitorEntry, a small mutable holder
 * for one display's index, width, height, primary flag and name. Nothing in this file reads or
 * fills these values.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MediaBrushes = System.Windows.Media.Brushes;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using MediaColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace NortaRel.Views;

public partial class MainWindow : Window
{
}

internal sealed class MonitorEntry
{
    public int Index { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Primary { get; set; }
    /// <summary>
    /// Defaults to an empty string, so a new entry has no null name unless one is assigned.
    /// </summary>
    public string Name { get; set; } = "";
}
