namespace NortaRel.Media.Video;

/// <summary>How the video pipeline should source decoded frame data.</summary>
public enum VideoAccelerationMode
{
    /// <summary>
    /// Use DXVA2 (D3D11VA) hardware frames for texture upload. When the codec or device
    /// does not support hardware decoding, fall back to the CPU path transparently.
    /// </summary>
    PreferHardware,

    /// <summary>Force CPU decode + <see cref="System.Windows.Media.Imaging.WriteableBitmap" /> upload.</summary>
    ForceCpu,
}
