/*
 * Backs an about window with three tabs and a bug-report form. The form fields, the chosen
 * category and the attached image paths are gathered into a draft, which is rendered as markdown
 * together with the latest diagnostics snapshot. Every field change and every attachment add or
 * remove rebuilds that preview. Commands copy the markdown or the attachments to the clipboard,
 * open a mail link built from the preview, or open folders and a profile page through the shell.
 * Each command reports its outcome through one feedback message and an error flag.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using GarleDex.App.Localization;
using GarleDex.App.Services;
using System.Windows;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Services;
using GarleDex.Infrastructure.Windows;

namespace GarleDex.App.ViewModels;

public sealed partial class AboutViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// TryAddImageFile stops accepting files once six are attached and reports any further file as
    /// a limit rejection.
    /// </summary>
    private const int MaxAttachmentCount = 6;
    /// <summary>
    /// 15 MiB, which is 15,728,640 bytes. Larger files are rejected as a size failure, and so are
    /// empty files.
    /// </summary>
    private const long MaxAttachmentBytes = 15 * 1024 * 1024;
    /// <summary>
    /// The comparison ignores case, so ".PNG" matches. It is checked against Path.GetExtension,
    /// which includes the leading dot. The dialog also offers an All Files filter, so this set is
    /// what actually limits the accepted types.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp",
        ".bmp",
        ".gif"
    };

    private readonly IAppPaths _paths;
    private readonly IBugDiagnosticsCollector _diagnosticsCollector;
    private readonly INavigationService _navigation;
    private readonly ILogger<AboutViewModel> _logger;
    /// <summary>
    /// The most recent diagnostics capture. RefreshDiagnostics replaces it, and every preview
    /// rebuild and CopyDiagnostics read it.
    /// </summary>
    private BugDiagnosticsSnapshot _latestSnapshot;

    /// <summary>
    /// Changing the index raises change notifications for all three tab flags, so bound views can
    /// switch what they show.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverviewTab))]
    [NotifyPropertyChangedFor(nameof(IsArchitectureTab))]
    [NotifyPropertyChangedFor(nameof(IsBugReportTab))]
    private int _selectedTabIndex;

    /// <summary>
    /// The indices 0, 1 and 2 line up with the AboutWindowTab values that SelectTab casts to an
    /// int.
    /// </summary>
    public bool IsOverviewTab => SelectedTabIndex == 0;
    public bool IsArchitectureTab => SelectedTabIndex == 1;
    public bool IsBugReportTab => SelectedTabIndex == 2;

    /// <summary>
    /// Title and description both feed CanComposeReportEmail, so each edit makes the compose
    /// command re-evaluate whether it can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ComposeReportEmailCommand))]
    private string _bugTitle = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ComposeReportEmailCommand))]
    private string _bugDescription = string.Empty;

    [ObservableProperty] private BugReportCategory _selectedBugCategory;
    [ObservableProperty] private bool _includeDiagnostics = true;
    [ObservableProperty] private string _diagnosticsPreview = string.Empty;
    [ObservableProperty] private string _bugFeedbackMessage;
    [ObservableProperty] private bool _isBugFeedbackError;

    /// <summary>
    /// Lists every category in the order the enum declares them, for the category picker.
    /// </summary>
    public IReadOnlyList<BugReportCategory> BugCategories { get; } = Enum.GetValues<BugReportCategory>();

    public ObservableCollection<BugReportAttachmentItem> AttachedImages { get; } =
        new ObservableCollection<BugReportAttachmentItem>();

    public AboutViewModel(
        IAppPaths paths,
        IBugDiagnosticsCollector diagnosticsCollector,
        INavigationService navigation,
        ILogger<AboutViewModel> logger)
    {
        _paths = paths;
        _diagnosticsCollector = diagnosticsCollector;
        _navigation = navigation;
        _logger = logger;

        var assembly = typeof(AboutViewModel).Assembly;
        Version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
                  ?? assembly.GetName().Version!.ToString(3);
        OperatingSystemName = WindowsVersion.DisplayName;

        // The draft includes the attachment paths, so any change to the list refreshes the
        // HasAttachedImages flag and regenerates the preview.
        AttachedImages.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasAttachedImages));
            RebuildDiagnosticsPreview();
        };

        // Runs last, so that a snapshot and a preview exist before any view binds to them.
        RefreshDiagnostics();
    }

    public string AuthorName => "Sample Author";
    public string AuthorHandle => "@sample-author";
    public string GitHubUrl => "https://profile.example/sample-author";
    public string SupportEmail => "support@mail.example";
    public string Version { get; }
    public string OperatingSystemName { get; }
    public bool HasAttachedImages => AttachedImages.Count > 0;

    public void SelectTab(AboutWindowTab tab)
    {
        // Switching to the bug-report tab takes a fresh diagnostics capture, so the preview
        // reflects the state at the moment the tab is shown.
        SelectedTabIndex = (int)tab;
        if (tab == AboutWindowTab.BugReport)
        {
            RefreshDiagnostics();
        }
    }

    /// <summary>
    /// The generated property setters call these hooks, so every form edit regenerates the preview.
    /// </summary>
    partial void OnSelectedBugCategoryChanged(BugReportCategory value) => RebuildDiagnosticsPreview();

    partial void OnBugTitleChanged(string value) => RebuildDiagnosticsPreview();

    partial void OnBugDescriptionChanged(string value) => RebuildDiagnosticsPreview();

    partial void OnIncludeDiagnosticsChanged(bool value) => RebuildDiagnosticsPreview();

    [RelayCommand]
    private void SelectTabByIndex(string? indexText)
    {
        // The command parameter arrives as text. "2" selects the bug-report tab, while "3", "-1"
        // or non-numeric text is ignored. The upper bound is the BugReport enum value.
        if (int.TryParse(indexText, out var index)
            && index >= 0
            && index <= (int)AboutWindowTab.BugReport)
        {
            SelectTab((AboutWindowTab)index);
        }
    }

    [RelayCommand]
    private void OpenUpdatesInSettings()
    {
        // After navigating to settings, the main window is brought forward: it is shown if hidden,
        // restored if minimized, then activated.
        _navigation.Navigate("Settings");
        if (Application.Current?.MainWindow is { } window)
        {
            if (!window.IsVisible)
            {
                window.Show();
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }
    }

    [RelayCommand]
    private void RefreshDiagnostics()
    {
        _latestSnapshot = _diagnosticsCollector.Capture();
        RebuildDiagnosticsPreview();
    }

    [RelayCommand]
    private void AttachImages()
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationManager.Instance["BugReport_Attach_DialogTitle"],
            Multiselect = true,
            CheckFileExists = true,
            Filter = "Image Files (*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|All Files (*.*)|*.*"
        };

        // Cancelling, or confirming with nothing selected, leaves the current feedback unchanged.
        if (dialog.ShowDialog() != true || dialog.FileNames.Length == 0)
        {
            return;
        }

        var added = 0;
        var rejectedByLimitOrSize = false;

        // Each file is tried on its own. The rejection flags are combined with OR, so one limit or
        // size rejection anywhere in the selection is enough to set the flag.
        foreach (var path in dialog.FileNames)
        {
            if (!TryAddImageFile(path, out var rejected))
            {
                rejectedByLimitOrSize |= rejected;
                continue;
            }

            added++;
        }

        // Any success outranks the rejections. For example, picking 8 files when 2 are already
        // attached adds 4, reports 4 added and shows no error. Rejections for a wrong extension, a
        // duplicate or a missing file produce no message when nothing was added.
        if (added > 0)
        {
            IsBugFeedbackError = false;
            BugFeedbackMessage = LocalizationManager.Instance.Format("BugReport_Attach_Added", added);
            return;
        }

        if (rejectedByLimitOrSize)
        {
            IsBugFeedbackError = true;
            BugFeedbackMessage = LocalizationManager.Instance["BugReport_Attach_LimitOrSize"];
        }
    }

    [RelayCommand]
    private void RemoveAttachment(BugReportAttachmentItem? item)
    {
        if (item == null)
        {
            return;
        }

        // Removing the item raises CollectionChanged, which updates the flag and the preview.
        AttachedImages.Remove(item);
    }

    [RelayCommand]
    private void CopyAttachmentsToClipboard()
    {
        // Files deleted since they were attached are skipped without notice.
        var files = AttachedImages
            .Select(a => a.FilePath)
            .Where(File.Exists)
            .ToArray();

        if (files.Length == 0)
        {
            IsBugFeedbackError = true;
            BugFeedbackMessage = LocalizationManager.Instance["BugReport_Attach_NoValidFiles"];
            return;
        }

        try
        {
            var data = new DataObject();
            var fileDropList = new System.Collections.Specialized.StringCollection();
            // The file drop list lets the user paste the files into a folder or into any
            // application that accepts files.
            fileDropList.AddRange(files);
            data.SetFileDropList(fileDropList);

            // With a single image, also embed the bitmap itself so apps that
            // don't understand file drop can paste the actual image pixels.
            if (files.Length == 1)
            {
                var image = TryLoadFullBitmap(files[0]);
                if (image != null)
                {
                    data.SetImage(image);
                }
            }

            // With copy set to true, the data stays on the clipboard after the application exits.
            Clipboard.SetDataObject(data, copy: true);
            IsBugFeedbackError = false;
            BugFeedbackMessage = LocalizationManager.Instance.Format("BugReport_Attach_CopiedForPaste", files.Length);
        }
        catch (ExternalException ex)
        {
            // Clipboard failures surface as ExternalException, and the message shown is the
            // exception text itself.
            _logger.LogWarning(ex, "Could not copy attachments to clipboard.");
            IsBugFeedbackError = true;
            BugFeedbackMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenAttachmentsFolder()
    {
        try
        {
            // Picks the first attachment that still exists; the /select argument makes Explorer
            // open its folder with that file highlighted.
            var file = AttachedImages.Select(a => a.FilePath).FirstOrDefault(File.Exists);
            if (!string.IsNullOrEmpty(file))
            {
                var startInfo = new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"")
                {
                    UseShellExecute = true
                };
                Process.Start(startInfo)?.Dispose();
                return;
            }

            // Fallback to creating and opening the default directory
            var directory = EnsureAttachmentsDirectory();
            var defaultStartInfo = new ProcessStartInfo("explorer.exe", $"\"{directory}\"")
            {
                UseShellExecute = true
            };
            Process.Start(defaultStartInfo)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            _logger.LogWarning(ex, "Could not open bug attachments directory.");
        }
    }

    [RelayCommand]
    private void CopyDiagnostics()
    {
        // Captures only when no snapshot exists; the constructor normally has already set one.
        _latestSnapshot ??= _diagnosticsCollector.Capture();
        var draft = BuildCurrentDraft();
        // Rendered from the same draft and snapshot as the preview, so the copied text matches
        // what the preview shows.
        var markdown = BugReportBuilder.BuildMarkdown(draft, _latestSnapshot);

        try
        {
            Clipboard.SetText(markdown);
            IsBugFeedbackError = false;
            BugFeedbackMessage = LocalizationManager.Instance["BugReport_Copied"];
        }
        catch (ExternalException ex)
        {
            _logger.LogWarning(ex, "Could not copy the report.");
            IsBugFeedbackError = true;
            BugFeedbackMessage = LocalizationManager.Instance["BugReport_CopyFailed"];
        }
    }

    /// <summary>
    /// A non-blank title or a non-blank description is enough. When both are empty or whitespace,
    /// the compose command is disabled.
    /// </summary>
    private bool CanComposeReportEmail()
        => !string.IsNullOrWhiteSpace(BugTitle) || !string.IsNullOrWhiteSpace(BugDescription);

    [RelayCommand(CanExecute = nameof(CanComposeReportEmail))]
    private void ComposeReportEmail()
    {
        var draft = BuildCurrentDraft();
        // The preview text is passed as the body source. Besides the mailto link, the builder
        // returns a flag telling whether the body should also go on the clipboard.
        var (mailtoUri, copyBodyToClipboard) = BugReportBuilder.CreateEmailLink(draft, DiagnosticsPreview);
        var loc = LocalizationManager.Instance;

        try
        {
            if (copyBodyToClipboard)
            {
                // The clipboard is written before the mail client launches, so the text is already
                // available when the user pastes.
                Clipboard.SetText(DiagnosticsPreview);
            }

            var openStartInfo = new ProcessStartInfo(mailtoUri)
            {
                UseShellExecute = true
            };
            Process.Start(openStartInfo)?.Dispose();

            IsBugFeedbackError = false;
            BugFeedbackMessage = loc[copyBodyToClipboard ? "BugReport_EmailPaste" : "BugReport_EmailReview"];
            // When images are attached, a further localized note is appended to the success
            // message.
            if (HasAttachedImages)
            {
                BugFeedbackMessage += " " + loc["BugReport_EmailAddImages"];
            }
        }
        catch (ExternalException ex) when (ex is not Win32Exception)
        {
            _logger.LogWarning(ex, "Could not copy the report.");
            IsBugFeedbackError = true;
            BugFeedbackMessage = loc["BugReport_CopyFailed"];
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Could not open the mail application.");
            IsBugFeedbackError = true;
            // If the mail application cannot be opened, the message shows the support address
            // instead.
            BugFeedbackMessage = loc.Format("BugReport_EmailUnavailable", SupportEmail);
        }
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists. It makes sure Explorer
            // is pointed at a real folder.
            Directory.CreateDirectory(_paths.LogsDirectory);
            var startInfo = new ProcessStartInfo("explorer.exe", $"\"{_paths.LogsDirectory}\"")
            {
                UseShellExecute = true
            };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            _logger.LogWarning(ex, "Could not open logs directory {Path}.", _paths.LogsDirectory);
        }
    }

    public void Dispose()
    {
    }

    private BugReportDraft BuildCurrentDraft()
    {
        // The paths are copied into a new list, so the draft does not share the observable
        // collection.
        var attachments = AttachedImages
            .Select(a => a.FilePath)
            .ToList();

        return new BugReportDraft(
            SelectedBugCategory,
            BugTitle,
            BugDescription,
            IncludeDiagnostics,
            attachments);
    }

    private void RebuildDiagnosticsPreview()
    {
        var draft = BuildCurrentDraft();
        DiagnosticsPreview = BugReportBuilder.BuildMarkdown(draft, _latestSnapshot);
    }

    /// <summary>
    /// The checks run in this order. The count limit comes first, so once six files are attached
    /// every further file counts as a limit rejection, even an invalid one. Missing files,
    /// unsupported extensions and duplicate paths (compared ignoring case) return false with the
    /// flag left false. The size check runs last.
    /// </summary>
    private bool TryAddImageFile(string path, out bool rejectedByLimitOrSize)
    {
        rejectedByLimitOrSize = false;
        if (AttachedImages.Count >= MaxAttachmentCount)
        {
            rejectedByLimitOrSize = true;
            return false;
        }

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        var extension = Path.GetExtension(path);
        if (!SupportedImageExtensions.Contains(extension))
        {
            return false;
        }

        if (AttachedImages.Any(a => string.Equals(a.FilePath, path, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var info = new FileInfo(path);
        if (info.Length == 0 || info.Length > MaxAttachmentBytes)
        {
            rejectedByLimitOrSize = true;
            return false;
        }

        // Sizes under 1 MiB are shown in whole KB with a minimum of 1: 300 bytes gives 0.29, which
        // Math.Max raises to "1 KB". Larger files use one decimal, so 2,621,440 bytes gives "2.5
        // MB". The invariant culture keeps the dot as the decimal separator.
        var sizeText = info.Length < 1024 * 1024
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Max(1, info.Length / 1024.0):0} KB")
            : string.Create(CultureInfo.InvariantCulture, $"{(info.Length / (1024.0 * 1024)):0.0} MB");

        var name = info.Name;
        AttachedImages.Add(new BugReportAttachmentItem(path, name, sizeText, TryLoadThumbnail(path)));
        return true;
    }

    private string EnsureAttachmentsDirectory()
    {
        var folder = Path.Combine(_paths.LogsDirectory, "bug-attachments");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static BitmapImage? TryLoadThumbnail(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Freeze makes the bitmap read-only and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes at 140 pixels wide, with the height scaled to keep the aspect ratio, which
            // keeps thumbnail memory small.
            bitmap.DecodePixelWidth = 140;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Any load or decode failure yields null. The item is then still attached, just
            // without a thumbnail.
            return null;
        }
    }

    /// <summary>
    /// Loads at full resolution, with no decode width, because this image is placed on the
    /// clipboard as actual pixels.
    /// </summary>
    private static BitmapImage? TryLoadFullBitmap(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    [RelayCommand]
    private void OpenGitHubProfile()
    {
        try
        {
            // With UseShellExecute, the shell opens the profile URL in the default handler;
            // failures are only logged.
            var startInfo = new ProcessStartInfo(GitHubUrl) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Could not open the GitHub profile.");
        }
    }
}
