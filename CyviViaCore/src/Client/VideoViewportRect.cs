namespace CyviVia.Core.Client;

/// <summary>视频在渲染面板内的信箱区域（像素）。</summary>
public readonly record struct VideoViewportRect(float Left, float Top, float Width, float Height);
