namespace ZenbeTra.Core;

/// <summary>Anzeigemodus des Spiels.</summary>
internal enum DisplayMode { Windowed, Borderless, Fullscreen }
