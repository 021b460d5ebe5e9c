/*
 * A dialog for editing a track: Save closes it with true and Cancel with false, which is the
 * result a caller awaiting the dialog receives. When a TrackEditViewModel becomes its DataContext,
 * the window gives the model a callback that opens a file picker and returns the chosen image's
 * bytes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LanriDor.Player.ViewModels;
using System.IO;
using System.Threading.Tasks;

namespace LanriDor.Player.Views;

public partial class TrackEditWindow : Window
{
    private static readonly FilePickerFileType Covers = new("Album covers")
    {
        Patterns = ["*.jpg", "*.jpeg", "*.png"],
        MimeTypes = ["image/jpeg", "image/png"],
        AppleUniformTypeIdentifiers = ["public.jpeg", "public.png"],
    };

    public TrackEditWindow()
    {
        InitializeComponent();
        SaveButton.Click += (_, _) => Close(true);
        CancelButton.Click += (_, _) => Close(false);
        Opened += (_, _) => ArtistBox.Focus();
        // Handling DataContextChanged means any model assigned after construction, including by
        // the second constructor, still receives the callback.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is TrackEditViewModel model)
                model.PickCover = PickCoverAsync;
        };
    }

    public TrackEditWindow(TrackEditViewModel model) : this() => DataContext = model;

    private async Task<byte[]?> PickCoverAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose an album cover",
            AllowMultiple = false,
            FileTypeFilter = [Covers],
        });

        // Cancelling the picker yields an empty list, so null tells the model that no cover was
        // chosen.
        if (files.Count == 0)
            return null;

        await using var stream = await files[0].OpenReadAsync();
        // The whole image is read into memory and returned as one array.
        using var bytes = new MemoryStream();
        await stream.CopyToAsync(bytes);
        return bytes.ToArray();
    }
}
