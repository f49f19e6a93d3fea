using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using GarleDex.Core;
using GarleDex.Core.Interfaces;

namespace GarleDex.App.ViewModels;

/// <summary>
/// Backs a single row in the bug-report attachment strip.
/// </summary>
public sealed record BugReportAttachmentItem(
    string FilePath,
    string FileName,
    string FileSizeText,
    BitmapSource Thumbnail);
