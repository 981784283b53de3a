using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace codelanguage
{
    /// <summary>
    /// View model for the map editor
    /// </summary>
    public class MapEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays null until NewMap or a successful OpenMap; every operation that needs a map
        /// returns early while it is null.
        /// </summary>
        private CraftMapFile? _map;
        private int _planeIndex = 0;
        private int _maxX = 64;
        private int _maxY = 64;
        private int _maxZ = 1;
        private int _selectedTileX = -1;
        private int _selectedTileY = -1;
        /// <summary>
        /// Tile keys use a Z from 1, while PlaneIndex counts from 0, so plane index p is stored
        /// under z = p + 1.
        /// </summary>
        private int _selectedTileZ = 1;
        private string _selectedTileType = "/turf";
        private string _selectedTileIcon = "";
        private bool _showGrid = true;
        private bool _showCoordinates = true;
        private double _zoom = 1.0;
        private int _tileSize = 32;

        private readonly ObservableCollection<string> _availableTypes = new();
        private readonly ObservableCollection<string> _planeNames = new();

        /// <summary>
        /// The current map being edited
        /// </summary>
        public CraftMapFile? Map
        {
            get => _map;
            set
            {
                _map = value;
                OnPropertyChanged(nameof(Map));
                // Tiles is a fixed collection whose contents only LoadMapTiles fills. This
                // notification just makes bindings re-read it.
                OnPropertyChanged(nameof(Tiles));
            }
        }

        /// <summary>
        /// Current plane (Z-level)
        /// </summary>
        public int PlaneIndex
        {
            get => _planeIndex;
            set
            {
                _planeIndex = value;
                OnPropertyChanged(nameof(PlaneIndex));
                // Tiles holds every plane, so changing the plane reloads nothing.
                OnPropertyChanged(nameof(Tiles));
            }
        }

        /// <summary>
        /// Maximum X coordinate
        /// </summary>
        public int MaxX
        {
            get => _maxX;
            set => Set(ref _maxX, value);
        }

        /// <summary>
        /// Maximum Y coordinate
        /// </summary>
        public int MaxY
        {
            get => _maxY;
            set => Set(ref _maxY, value);
        }

        /// <summary>
        /// Maximum Z coordinate (number of planes)
        /// </summary>
        public int MaxZ
        {
            get => _maxZ;
            set => Set(ref _maxZ, value);
        }

        /// <summary>
        /// Selected tile X
        /// </summary>
        public int SelectedTileX
        {
            get => _selectedTileX;
            set => Set(ref _selectedTileX, value);
        }

        /// <summary>
        /// Selected tile Y
        /// </summary>
        public int SelectedTileY
        {
            get => _selectedTileY;
            set => Set(ref _selectedTileY, value);
        }

        /// <summary>
        /// Selected tile Z
        /// </summary>
        public int SelectedTileZ
        {
            get => _selectedTileZ;
            set => Set(ref _selectedTileZ, value);
        }

        /// <summary>
        /// Selected tile type
        /// </summary>
        public string SelectedTileType
        {
            get => _selectedTileType;
            set => Set(ref _selectedTileType, value);
        }

        /// <summary>
        /// Selected tile icon
        /// </summary>
        public string SelectedTileIcon
        {
            get => _selectedTileIcon;
            set => Set(ref _selectedTileIcon, value);
        }

        /// <summary>
        /// Whether to show grid lines
        /// </summary>
        public bool ShowGrid
        {
            get => _showGrid;
            set => Set(ref _showGrid, value);
        }

        /// <summary>
        /// Whether to show coordinates
        /// </summary>
        public bool ShowCoordinates
        {
            get => _showCoordinates;
            set => Set(ref _showCoordinates, value);
        }

        /// <summary>
        /// Zoom level
        /// </summary>
        public double Zoom
        {
            get => _zoom;
            set => Set(ref _zoom, value);
        }

        /// <summary>
        /// Tile size in pixels
        /// </summary>
        public int TileSize
        {
            get => _tileSize;
            set => Set(ref _tileSize, value);
        }

        /// <summary>
        /// Available tile types
        /// </summary>
        public ObservableCollection<string> AvailableTypes => _availableTypes;

        /// <summary>
        /// Plane names for display
        /// </summary>
        public ObservableCollection<string> PlaneNames => _planeNames;

        /// <summary>
        /// Collection of tiles of the map
        /// </summary>
        public ObservableCollection<MapTileViewModel> Tiles { get; } = new();

        /// <summary>
        /// Command to create a new map
        /// </summary>
        public ICommand NewMapCommand { get; }

        /// <summary>
        /// Command to open a map
        /// </summary>
        public ICommand OpenMapCommand { get; }

        /// <summary>
        /// Command to save the map
        /// </summary>
        public ICommand SaveMapCommand { get; }

        /// <summary>
        /// Command to resize the map
        /// </summary>
        public ICommand ResizeMapCommand { get; }

        /// <summary>
        /// Command to add a plane
        /// </summary>
        public ICommand AddPlaneCommand { get; }

        /// <summary>
        /// Command to remove the current plane
        /// </summary>
        public ICommand RemovePlaneCommand { get; }

        /// <summary>
        /// Command to fill a plane
        /// </summary>
        public ICommand FillPlaneCommand { get; }

        /// <summary>
        /// Command to export TK212
        /// </summary>
        public ICommand ExportTk212Command { get; }

        /// <summary>
        /// Called when user requests to open a map
        /// </summary>
        public Func<string?>? RequestMapOpen { get; set; }

        /// <summary>
        /// Called when user requests to save the map
        /// </summary>
        public Func<string?>? RequestMapSave { get; set; }

        /// <summary>
        /// Called when user requests map resize
        /// </summary>
        public Func<(int x, int y)?>? RequestMapResize { get; set; }

        public MapEditorViewModel()
        {
            NewMapCommand = new RelayCommand(_ => NewMap());
            OpenMapCommand = new RelayCommand(_ => OpenMap());
            SaveMapCommand = new RelayCommand(_ => SaveMap());
            ResizeMapCommand = new RelayCommand(_ => ResizeMap());
            AddPlaneCommand = new RelayCommand(_ => AddPlane());
            RemovePlaneCommand = new RelayCommand(_ => RemovePlane());
            FillPlaneCommand = new RelayCommand(_ => FillPlane());
            ExportTk212Command = new RelayCommand(_ => ExportTk212());
        }

        private void NewMap()
        {
            // Map is assigned first so that LoadMapTiles below reads the new map.
            Map = new CraftMapFile("new.cpm")
            {
                MaxX = 64,
                MaxY = 64,
                MaxZ = 1
            };
            // These are backing fields, so no MaxX/MaxY/MaxZ change notification is raised here.
            _maxX = 64;
            _maxY = 64;
            _maxZ = 1;
            PlaneIndex = 0;
            // RefreshPlaneNames reads _maxZ, so it must run after the fields are updated.
            RefreshPlaneNames();
            LoadMapTiles();
        }

        private void OpenMap()
        {
            var path = RequestMapOpen?.Invoke();
            if (!string.IsNullOrEmpty(path))
            {
                OpenMap(path);
            }
        }

        private void SaveMap()
        {
            if (_map == null) return;
            // If the dialog returns null, the map's current path is reused. An empty string is not
            // null and is passed on unchanged.
            var path = RequestMapSave?.Invoke() ?? _map.Path;
            SaveMap(path);
        }

        private void ResizeMap()
        {
            var result = RequestMapResize?.Invoke();
            if (result.HasValue)
            {
                ResizeMap(result.Value.x, result.Value.y);
            }
        }

        private void FillPlane()
        {
            FillPlane(PlaneIndex, _selectedTileType);
        }

        public void OpenMap(string path)
        {
            var map = new CraftMapFile(path);
            // A failed load leaves the current map, plane and tiles untouched.
            if (!map.Load()) return;

            Map = map;
            // Only the editor's bounds are raised to at least 1; the loaded map keeps its own
            // MaxX/MaxY/MaxZ.
            _maxX = Math.Max(1, map.MaxX);
            _maxY = Math.Max(1, map.MaxY);
            _maxZ = Math.Max(1, map.MaxZ);
            PlaneIndex = 0;
            RefreshPlaneNames();
            LoadMapTiles();
        }

        public void SaveMap(string path)
        {
            if (_map == null) return;
            // If setting Path throws, the exception is swallowed and Save still runs with whatever
            // path the map already has.
            try { _map.Path = path; } catch { }
            _map.Save();
        }

        public void ResizeMap(int newX, int newY)
        {
            if (_map == null) return;
            // Both sizes are clamped to at least 1.
            newX = Math.Max(1, newX);
            newY = Math.Max(1, newY);

            // Remove tiles outside new bounds
            var cleared = new Dictionary<(int, int, int), string>();
            // Only X and Y are checked, so tiles on every plane are kept or dropped alike.
            // Coordinates start at 1, so <= keeps the edge: shrinking to 32 keeps (32, 10, 1) and
            // drops (33, 10, 1).
            foreach (var kvp in _map.Tiles)
            {
                if (kvp.Key.Item1 <= newX && kvp.Key.Item2 <= newY)
                {
                    cleared[kvp.Key] = kvp.Value;
                }
            }
            // A new dictionary replaces the old one, so nothing is removed while _map.Tiles is
            // being enumerated.
            _map.Tiles = cleared;
            _map.MaxX = newX;
            _map.MaxY = newY;
            _maxX = newX;
            _maxY = newY;
            // The fields were set directly, so bindings must be told about the change here.
            OnPropertyChanged(nameof(MaxX));
            OnPropertyChanged(nameof(MaxY));
            LoadMapTiles();
        }

        public void AddPlane()
        {
            if (_map == null) return;
            // The new plane has no tile entries, so LoadMapTiles shows every cell as "0". Its name
            // "Z{MaxZ}" follows the same 1-based scheme as RefreshPlaneNames.
            _map.MaxZ++;
            _maxZ = _map.MaxZ;
            PlaneNames.Add($"Z{_map.MaxZ}");
            // Selects the new plane. For example, MaxZ going from 2 to 3 gives PlaneIndex 2, which
            // is "Z3".
            PlaneIndex = _map.MaxZ - 1;
            OnPropertyChanged(nameof(MaxZ));
            LoadMapTiles();
        }

        public void RemovePlane()
        {
            // At least one plane is always kept.
            if (_map == null || _map.MaxZ <= 1) return;

            var z = PlaneIndex + 1;
            // ToList takes a snapshot because removing keys while enumerating Keys would throw.
            var keysToRemove = _map.Tiles.Keys.Where(k => k.Item3 == z).ToList();
            foreach (var key in keysToRemove)
            {
                _map.Tiles.Remove(key);
            }
            // Ascending Z order makes each key move into a slot that is already empty. Removing
            // z=2 of 4 moves z=3 into 2 (emptied above), then z=4 into 3 (vacated by the previous
            // move). Descending order would overwrite tiles.
            var keysToShift = _map.Tiles.Keys.Where(k => k.Item3 > z).OrderBy(k => k.Item3).ToList();
            foreach (var key in keysToShift)
            {
                _map.Tiles[(key.Item1, key.Item2, key.Item3 - 1)] = _map.Tiles[key];
                _map.Tiles.Remove(key);
            }
            _map.MaxZ--;
            _maxZ = _map.MaxZ;
            // Keeps the index in range. For example, MaxZ going from 3 to 2 with PlaneIndex 2
            // selects 1.
            if (PlaneIndex >= _map.MaxZ)
            {
                PlaneIndex = _map.MaxZ - 1;
            }
            if (PlaneNames.Count > 0)
            {
                // The last name is dropped, not the removed plane's name, because names are
                // positional Z1..Zn and the remaining planes were renumbered.
                PlaneNames.RemoveAt(PlaneNames.Count - 1);
            }
            OnPropertyChanged(nameof(MaxZ));
            LoadMapTiles();
        }

        public void FillPlane(int plane, string tileType)
        {
            if (_map == null) return;
            // Every cell of the plane is overwritten, including cells that already had a tile.
            var z = plane + 1;
            for (int y = 1; y <= _map.MaxY; y++)
            {
                for (int x = 1; x <= _map.MaxX; x++)
                {
                    _map.Tiles[(x, y, z)] = tileType;
                }
            }
            LoadMapTiles();
        }

        private void ExportTk212()
        {
        }

        private void RefreshPlaneNames()
        {
            PlaneNames.Clear();
            // Names are 1-based to match the tile keys: "Z1" is PlaneIndex 0.
            for (int z = 1; z <= _maxZ; z++)
            {
                PlaneNames.Add($"Z{z}");
            }
        }

        /// <summary>
        /// Load tiles for all planes of the map
        /// </summary>
        public void LoadMapTiles()
        {
            // Cleared before the null check, so having no map leaves Tiles empty.
            Tiles.Clear();
            if (_map == null) return;

            // Z is outermost, then Y, then X. Tile (x, y, z) therefore sits at index
            // (z-1)*MaxX*MaxY + (y-1)*MaxX + (x-1); on a 64x64 map, (1, 2, 1) is at index 64.
            for (int z = 1; z <= _map.MaxZ; z++)
            {
                for (int y = 1; y <= _map.MaxY; y++)
                {
                    for (int x = 1; x <= _map.MaxX; x++)
                    {
                        // Cells with no entry are shown as "0", the same value as
                        // MapTileViewModel's default TileId.
                        var tile = _map.Tiles.TryGetValue((x, y, z), out var value) ? value : "0";
                        Tiles.Add(new MapTileViewModel
                        {
                            X = x,
                            Y = y,
                            Z = z,
                            TileId = tile
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// View model for a single map tile
    /// </summary>
    public class MapTileViewModel : ViewModelBase
    {
        private int _x;
        private int _y;
        private int _z;
        /// <summary>
        /// "0" is the id LoadMapTiles uses for a cell with no stored tile.
        /// </summary>
        private string _tileId = "0";
        private string _type = "/turf";
        private string _icon = "";

        /// <summary>
        /// Tile X coordinate
        /// </summary>
        public int X
        {
            get => _x;
            set => Set(ref _x, value);
        }

        /// <summary>
        /// Tile Y coordinate
        /// </summary>
        public int Y
        {
            get => _y;
            set => Set(ref _y, value);
        }

        /// <summary>
        /// Tile Z coordinate (plane)
        /// </summary>
        public int Z
        {
            get => _z;
            set => Set(ref _z, value);
        }

        /// <summary>
        /// Tile ID
        /// </summary>
        public string TileId
        {
            get => _tileId;
            set => Set(ref _tileId, value);
        }

        /// <summary>
        /// Tile type path
        /// </summary>
        public string Type
        {
            get => _type;
            set => Set(ref _type, value);
        }

        /// <summary>
        /// Tile icon path
        /// </summary>
        public string Icon
        {
            get => _icon;
            set => Set(ref _icon, value);
        }
    }
}
