/*
 * Gives any AttentionViewModel set as this window's data context a callback that opens
 * TrackEditWindow modally and returns its bool result.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using LanriDor.Player.ViewModels;

namespace LanriDor.Player.Views;

public partial class AttentionWindow : Window
{
    public AttentionWindow()
    {
        InitializeComponent();

        // Hooking DataContextChanged also covers the model assigned by the second constructor,
        // since it runs after this().
        DataContextChanged += (_, _) =>
        {
            // The hand-off lives under ViewModels/ so the VM never reaches for Views.
            if (DataContext is AttentionViewModel vm)
                vm.ShowTrackEditor = ShowTrackEditorAsync;
        };
    }

    public AttentionWindow(AttentionViewModel model) : this()
    {
        DataContext = model;
    }

    private async Task<bool> ShowTrackEditorAsync(TrackEditViewModel editor)
    {
        var dialog = new TrackEditWindow(editor);
        // The dialog is owned by this window, so it blocks only this window until it closes.
        return await dialog.ShowDialog<bool>(this);
    }
}
