namespace ZenbeTra.Core;

/// <summary>Bildschirmauflösung in Pixeln, so angezeigt wie in der Auswahl.</summary>
public readonly record struct Resolution(int Width, int Height)
{
    public override string ToString() => $"{Width} × {Height}";
}
