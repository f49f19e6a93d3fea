/*
 * Wraps a BypassRule for binding and makes Enabled and Mode editable. A change to either replaces
 * Rule with an updated copy and starts the matching owner callback without awaiting it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed partial class BypassRuleItemViewModel : ObservableObject
{
    private readonly Func<string, bool, Task> _onToggleEnabled;
    private readonly Func<BypassRule, BypassMode, Task> _onChangeMode;
    private bool _suppressCallbacks;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private BypassMode _mode;

    public BypassRuleItemViewModel(
        BypassRule rule,
        Func<string, bool, Task> onToggleEnabled,
        Func<BypassRule, BypassMode, Task> onChangeMode)
    {
        Rule = rule;
        _onToggleEnabled = onToggleEnabled;
        _onChangeMode = onChangeMode;
        // The flag makes both change handlers return early while the initial values are copied
        // from the rule.
        _suppressCallbacks = true;
        _enabled = rule.Enabled;
        _mode = rule.Mode;
        _suppressCallbacks = false;
    }

    public BypassRule Rule { get; private set; }

    public string Id => Rule.Id;
    public string Name => Rule.Name;
    public string Pattern => Rule.Pattern;
    public RoutingMatchKind MatchKind => Rule.MatchKind;
    public string Category => Rule.Category;
    public bool IsBuiltIn => Rule.IsBuiltIn;
    public bool CanDelete => !Rule.IsBuiltIn;

    partial void OnEnabledChanged(bool value)
    {
        if (_suppressCallbacks)
        {
            return;
        }

        // Rule is rebuilt before the callback starts, so the callback and later reads see the new
        // value; the task is discarded, so the setter does not wait for it.
        Rule = Rule with { Enabled = value };
        _ = _onToggleEnabled(Rule.Id, value);
    }

    partial void OnModeChanged(BypassMode value)
    {
        if (_suppressCallbacks)
        {
            return;
        }

        Rule = Rule with { Mode = value };
        // Unlike the Enabled callback, this one gets the whole updated rule rather than only its
        // Id.
        _ = _onChangeMode(Rule, value);
    }
}
