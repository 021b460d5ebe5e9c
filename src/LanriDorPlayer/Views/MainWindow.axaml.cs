/*
 * Code-behind for the main window that builds its list item templates in code and turns
 * seek-slider pointer input into begin and end seek calls on the view model. Whenever the
 * DataContext becomes a MainWindowViewModel, the window hands it delegates for modal dialogs,
 * confirmation, login, scrolling to a track and a non-modal attention window. Each modal dialog is
 * owned by this window and returns its bool result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using LanriDor.Contracts;
using LanriDor.Player.ViewModels;

namespace LanriDor.Player.Views;

public partial class MainWindow : Window
{
	private AttentionWindow? attention;
	public MainWindow()
	{
		InitializeComponent();

		// The lists' templates are built in code; each builder binds the names of its list's items.
		CollectionsBox.ItemTemplate = new FuncDataTemplate<CollectionDto>((_, _) => BuildCollectionItem());
		VolumesList.ItemTemplate = new FuncDataTemplate<VolumeViewModel>((_, _) => BuildCoverRow("Title", false));
		ArtistsList.ItemTemplate = new FuncDataTemplate<ArtistViewModel>((_, _) => BuildCoverRow("Name", true));
		AlbumsList.ItemTemplate = new FuncDataTemplate<AlbumViewModel>((_, _) => BuildAlbumRow());
		TracksList.ItemTemplate = new FuncDataTemplate<TrackViewModel>((_, _) => BuildTrackTableRow());
		TracksGrid.ItemsPanel = new FuncTemplate<Panel?>(BuildTrackGridPanel);
		TracksGrid.ItemTemplate = new FuncDataTemplate<TrackViewModel>((_, _) => BuildTrackCard());

		// Tunnel routing lets the press reach the view model before the slider handles it. Release
		// and capture loss are heard even when already handled, so a drag that ends either way
		// still ends the seek.
		SeekSlider.AddHandler(InputElement.PointerPressedEvent,
			OnSeekPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
		SeekSlider.AddHandler(InputElement.PointerReleasedEvent,
			OnSeekReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
		SeekSlider.AddHandler(InputElement.PointerCaptureLostEvent,
			OnSeekReleased, RoutingStrategies.Bubble, handledEventsToo: true);

		TracksList.DoubleTapped += OnTrackDoubleTapped;
		TracksGrid.DoubleTapped += OnTrackDoubleTapped;
		// Only a MainWindowViewModel receives these callbacks; any other DataContext leaves them
		// unassigned.
		DataContextChanged += (_, _) =>
		{
			if (ViewModel is { } vm)
			{
				vm.ShowTrackEditor = ShowTrackEditorAsync;
				vm.Confirm = ConfirmAsync;
				vm.ShowLogin = ShowLoginAsync;
				vm.BringTrackIntoView = BringTrackIntoView;
				vm.ShowAttention = ShowAttention;
			}
		};
	}

	private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

	private void OnSeekPressed(object? sender, PointerPressedEventArgs e) =>
		ViewModel?.BeginSeek();

	private void OnSeekReleased(object? sender, RoutedEventArgs e) =>
		ViewModel?.EndSeek();

	private async Task<bool> ShowTrackEditorAsync(TrackEditViewModel editor)
	{
		var window = new TrackEditWindow(editor);
		return await window.ShowDialog<bool>(this);
	}

	private async Task<bool> ConfirmAsync(string question)
	{
		var window = new ConfirmWindow(question);
		return await window.ShowDialog<bool>(this);
	}

	private void ShowAttention(AttentionViewModel model)
	{
		// Only one attention window is open at a time; a repeat call brings the open one forward
		// and ignores the new model.
		if (attention is not null)
		{
			attention.Activate();
			return;
		}

		attention = new AttentionWindow(model);
		// Clearing the field on close lets the next call create a fresh window.
		attention.Closed += (_, _) => attention = null;
		attention.Show(this);
	}

	private async Task<bool> ShowLoginAsync(LoginViewModel login)
	{
		var window = new LoginWindow(login);
		return await window.ShowDialog<bool>(this);
	}

	private void BringTrackIntoView(TrackViewModel track)
	{
		// Scrolls whichever view is active; with no view model it falls back to the list.
		var target = ViewModel?.IsGridView == true ? TracksGrid : TracksList;
		target.ScrollIntoView(track);
	}

	private void OnTrackDoubleTapped(object? sender, TappedEventArgs e)
	{
		// Plays the selected track, not necessarily the tapped item; without a selection nothing
		// happens.
		if (ViewModel?.SelectedTrack is { } track)
			ViewModel.PlayTrackCommand.Execute(track);
	}
}
