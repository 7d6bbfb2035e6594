using System;

namespace NortaRel.Core
{
    /// <summary>
    /// Immutable aspect-preserving placement of a decoded source image on the
    /// fixed Annex B stream canvas. The client and server must apply the exact
    /// same geometry, including for keyframes and requested ROI updates.
    /// </summary>
    public readonly record struct FixedVideoCanvasLayout : IEquatable<FixedVideoCanvasLayout>
    {
        /// <param name="SourceWidth">Width of the decoded source image in pixels.</param>
        /// <param name="SourceHeight">Height of the decoded source image in pixels.</param>
        /// <param name="CanvasWidth">Width of the fixed encoded Annex B canvas in pixels.</param>
        /// <param name="CanvasHeight">Height of the fixed encoded Annex B canvas in pixels.</param>
        /// <param name="ContentWidth">Width of the aspect-preserving content rectangle before safe clipping, in canvas pixels.</param>
        /// <param name="ContentHeight">Height of the aspect-preserving content rectangle before safe clipping, in canvas pixels.</param>
        /// <param name="OffsetX">Horizontal canvas position of the center of the unclipped content rectangle.</param>
        /// <param name="OffsetY">Vertical canvas position of the center of the unclipped content rectangle.</param>
        public FixedVideoCanvasLayout(
            int SourceWidth,
            int SourceHeight,
            int CanvasWidth,
            int CanvasHeight,
            int ContentWidth,
            int ContentHeight,
            int OffsetX,
            int OffsetY)
        {
            // The constructor is explicit, so every field is assigned one-to-one from its
            // parameter; no aspect fit or clipping is computed here, and callers must pass
            // geometry that is already consistent.
            this.SourceWidth = SourceWidth;
            this.SourceHeight = SourceHeight;
            this.CanvasWidth = CanvasWidth;
            this.CanvasHeight = CanvasHeight;
            this.ContentWidth = ContentWidth;
            this.ContentHeight = ContentHeight;
            this.OffsetX = OffsetX;
            this.OffsetY = OffsetY;
        }

        /// <summary>Decoded source image width.</summary>
        public int SourceWidth { get; init; }
        /// <summary>Decoded source image height.</summary>
        public int SourceHeight { get; init; }
        /// <summary>Fixed encoded canvas width.</summary>
        public int CanvasWidth { get; init; }
        /// <summary>Fixed encoded canvas height.</summary>
        public int CanvasHeight { get; init; }
        /// <summary>Aspect-fit content width prior to canvas clipping.</summary>
        public int ContentWidth { get; init; }
        /// <summary>Aspect-fit content height prior to canvas clipping.</summary>
        public int ContentHeight { get; init; }
        /// <summary>Center x position of the unclipped content rectangle on the canvas.</summary>
        public int OffsetX { get; init; }
        /// <summary>Center y position of the unclipped content rectangle on the canvas.</summary>
        public int OffsetY { get; init; }

        /// <summary>True for the dimensionally exact, pre-letterbox frame-pump fast path.</summary>
        public bool IsDirectCopy =>
            SourceWidth == CanvasWidth &&
            SourceHeight == CanvasHeight &&
            ContentWidth == CanvasWidth &&
            ContentHeight == CanvasHeight &&
            OffsetX == 0 &&
            OffsetY == 0;

        /// <summary>True when copying must clear the canvas and offset the content.</summary>
        public bool HasBars =>
            ContentWidth != CanvasWidth ||
            ContentHeight != CanvasHeight ||
            OffsetX != 0 ||
            OffsetY != 0;

        /// <summary>
        /// Deconstruct is written by hand because the record has no positional parameters. Its out
        /// order must stay identical to the constructor order so that deconstruction and
        /// construction round-trip.
        /// </summary>
        public void Deconstruct(
            out int SourceWidth,
            out int SourceHeight,
            out int CanvasWidth,
            out int CanvasHeight,
            out int ContentWidth,
            out int ContentHeight,
            out int OffsetX,
            out int OffsetY)
        {
            // Values are copied unchanged. Note that HasBars can be false while IsDirectCopy is
            // also false, for example when a 1280x720 source is scaled to fill a 1920x1080 canvas
            // at offset zero.
            SourceWidth = this.SourceWidth;
            SourceHeight = this.SourceHeight;
            CanvasWidth = this.CanvasWidth;
            CanvasHeight = this.CanvasHeight;
            ContentWidth = this.ContentWidth;
            ContentHeight = this.ContentHeight;
            OffsetX = this.OffsetX;
            OffsetY = this.OffsetY;
        }
    }
}
