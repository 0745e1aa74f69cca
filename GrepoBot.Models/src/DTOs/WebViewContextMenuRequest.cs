namespace GrepoBot.Models.DTOs;

/// <summary>
/// Represents the current state of a webview context menu request.
/// </summary>
public class WebViewContextMenuRequest
{
    /// <summary>
    /// Gets or sets the x-position.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Gets or sets the y-position.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Gets or sets whether the target is editable.
    /// </summary>
    public bool IsEditable { get; set; }

    /// <summary>
    /// Gets or sets whether the target has selected content.
    /// </summary>
    public bool HasSelection { get; set; }

    /// <summary>
    /// Gets or sets the device pixel ratio.
    /// </summary>
    public double DevicePixelRatio { get; set; } = 1;
}
