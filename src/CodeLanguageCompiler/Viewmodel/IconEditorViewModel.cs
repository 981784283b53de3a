/*
 * Backs an icon editor view with bindable state: the loaded icon file, its state names, the
 * selected state and direction, and one row per frame of the selected state. Setting IconFile runs
 * LoadStates, which fills States and selects the first name. Setting SelectedState or SelectedDir
 * runs LoadFrames, which rebuilds Frames from that state's frame list. Each command wraps a
 * private method in a RelayCommand.
 */
namespace codelanguage;

using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

public class IconEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Null until a file is assigned; AddFrame and LoadFrames do nothing while it is null.
    /// </summary>
    private CraftIconFile? _iconFile;
    /// <summary>
    /// An empty string means no state is selected; RemoveState, AddFrame and LoadFrames check for
    /// it.
    /// </summary>
    private string _selectedState = string.Empty;
    private int _selectedFrame;
    /// <summary>
    /// The default 2 is one of the values seeded into Directions by the constructor.
    /// </summary>
    private int _selectedDir = 2;
    private ObservableCollection<string> _states = new();
    private ObservableCollection<int> _directions = new();
    private ObservableCollection<IconFrameViewModel> _frames = new();
    private int _previewSize = 64;
    private bool _showGrid = true;
    private bool _showDirections = true;
    private bool _loopAnimation;
    private int _animationFps = 10;

    public CraftIconFile? IconFile
    {
        get => _iconFile;
        set
        {
            _iconFile = value;
            OnPropertyChanged();
            // Rebuilding states can cascade: selecting the first state reruns LoadFrames. For
            // example, a file with states idle and walk gives States [idle, walk], SelectedState
            // idle, and Frames built from idle.
            LoadStates();
        }
    }

    public string SelectedState
    {
        get => _selectedState;
        set
        {
            _selectedState = value;
            OnPropertyChanged();
            // The setter does not compare values, so assigning the same name still rebuilds
            // Frames.
            LoadFrames();
        }
    }

    public int SelectedFrame
    {
        get => _selectedFrame;
        // Unlike the other selection setters, changing the frame does not reload anything.
        set { _selectedFrame = value; OnPropertyChanged(); }
    }

    public int SelectedDir
    {
        get => _selectedDir;
        set { _selectedDir = value; OnPropertyChanged(); LoadFrames(); }
    }

    public ObservableCollection<string> States => _states;
    public ObservableCollection<int> Directions => _directions;
    public ObservableCollection<IconFrameViewModel> Frames => _frames;
    public int PreviewSize { get => _previewSize; set => Set(ref _previewSize, value); }
    public bool ShowGrid { get => _showGrid; set => Set(ref _showGrid, value); }
    public bool ShowDirections { get => _showDirections; set => Set(ref _showDirections, value); }
    public bool LoopAnimation { get => _loopAnimation; set => Set(ref _loopAnimation, value); }
    public int AnimationFps { get => _animationFps; set => Set(ref _animationFps, value); }

    public ICommand OpenIconCommand { get; }
    public ICommand SaveIconCommand { get; }
    public ICommand AddStateCommand { get; }
    public ICommand RemoveStateCommand { get; }
    public ICommand AddFrameCommand { get; }
    public ICommand RemoveFrameCommand { get; }
    public ICommand AddDirectionCommand { get; }
    public ICommand ExportPngCommand { get; }
    public ICommand ImportPngCommand { get; }

    public IconEditorViewModel()
    {
        OpenIconCommand = new RelayCommand(_ => OpenIcon());
        SaveIconCommand = new RelayCommand(_ => SaveIcon());
        AddStateCommand = new RelayCommand(_ => AddState());
        RemoveStateCommand = new RelayCommand(_ => RemoveState());
        AddFrameCommand = new RelayCommand(_ => AddFrame());
        RemoveFrameCommand = new RelayCommand(_ => RemoveFrame());
        AddDirectionCommand = new RelayCommand(_ => AddDirection());
        ExportPngCommand = new RelayCommand(_ => ExportPng());
        ImportPngCommand = new RelayCommand(_ => ImportPng());

        // Seeds Directions with eight fixed values in this order.
        foreach (var d in new[] { 0x1, 0x2, 0x4, 0x8, 0x5, 0x6, 0x9, 0xA })
            _directions.Add(d);
    }

    private void OpenIcon()
    {
    }

    private void SaveIcon()
    {
    }

    private void AddState()
    {
        _iconFile?.AddState("new_state"); // the icon file holds the state its frames are added to
        // The call above is null-conditional, so the name is listed even when no file is loaded.
        // Repeated calls add duplicate entries.
        _states.Add("new_state");
    }

    private void RemoveState()
    {
        if (!string.IsNullOrEmpty(_selectedState))
        {
            _states.Remove(_selectedState);
            // Resetting through the property makes LoadFrames clear Frames and return early.
            SelectedState = string.Empty;
        }
    }

    private void AddFrame()
    {
        if (_iconFile != null && !string.IsNullOrEmpty(_selectedState))
        {
            var state = _iconFile.GetState(_selectedState);
            if (state != null)
            {
                // The new frame holds an empty byte array. The rebuild then adds one row, so 3
                // frames become rows with indexes 0 to 3.
                state.Frames.Add(Array.Empty<byte>());
                LoadFrames();
            }
        }
    }

    private void RemoveFrame()
    {
    }

    private void AddDirection()
    {
    }

    private void ExportPng()
    {
    }

    private void ImportPng()
    {
    }

    private void LoadStates()
    {
        // Clearing before the null check leaves States empty when IconFile is set to null.
        _states.Clear();
        if (_iconFile == null) return;

        foreach (var state in _iconFile.States)
            _states.Add(state.Name);

        // With no states, SelectedState keeps its previous value.
        if (_states.Count > 0)
            SelectedState = _states[0];
    }

    private void LoadFrames()
    {
        // Clearing first leaves Frames empty whenever the file, the selection or the state lookup
        // is missing.
        _frames.Clear();
        if (_iconFile == null || string.IsNullOrEmpty(_selectedState)) return;

        var state = _iconFile.GetState(_selectedState);
        if (state == null) return;

        for (int i = 0; i < state.Frames.Count; i++)
        {
            // The row index is the frame's position in the list, Delay is always 1.0, and
            // ImageData is left unset.
            _frames.Add(new IconFrameViewModel { Index = i, Delay = 1.0 });
        }
    }
}

/// <summary>
/// One row in the frame list, holding its position, delay and optional image bytes; each setter
/// raises change notification through Set.
/// </summary>
public class IconFrameViewModel : ViewModelBase
{
    private int _index;
    private double _delay = 1.0;
    private byte[]? _imageData;

    public int Index { get => _index; set => Set(ref _index, value); }
    public double Delay { get => _delay; set => Set(ref _delay, value); }
    public byte[]? ImageData { get => _imageData; set => Set(ref _imageData, value); }
}
