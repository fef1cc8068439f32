using System;
using System.Collections.Generic;
using SkiaSharp;

namespace OBNELIN.Marker.Common
{
    public static class SkiaExtensions
    {
        /// <summary>
        /// dvec3 를 SKPoint 형태로 변환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SKPoint ToSKPoint(this GlmSharp.dvec3 value) => new SKPoint((float)value.x, (float)value.y);

        /// <summary>
        /// dvec2 를 SKPoint 형태로 변환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SKPoint ToSKPoint(this GlmSharp.dvec2 value) => new SKPoint((float)value.x, (float)value.y);

        /// <summary>
        /// vec2 를 SKPoint 형태로 변환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SKPoint ToSKPoint(this GlmSharp.vec2 value) => new SKPoint(value.x, value.y);

        /// <summary>
        /// SKRect 의 중심위치를 SKPoint 형태로 반환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SKPoint ToCenter(this SKRect value) => new SKPoint(value.MidX, value.MidY);

        /// <summary>
        /// SKPoint 를 dvec2 형태로 변환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static GlmSharp.dvec2 ToDvec2(this SKPoint value) => new GlmSharp.dvec2(value.X, value.Y);

        /// <summary>
        /// 비트맵에 변환 행렬을 적용한 새 비트맵을 캔버스 크기 이내로 잘라 반환한다.
        /// </summary>
        /// <param name="bitmap">원본 비트맵</param>
        /// <param name="matrixBitmap">비트맵 변환 행렬</param>
        /// <param name="matrixJobElement">작업 요소 변환 행렬</param>
        /// <param name="isCentered">작업 요소 위치가 중심 기준인지 여부</param>
        /// <param name="canvasSize">캔버스 크기</param>
        /// <param name="cropOffset">잘라낸 영역의 오프셋</param>
        /// <returns>변환된 비트맵</returns>
        public static SKBitmap TransformBitmap(this SKBitmap bitmap, SKMatrix matrixBitmap, SKMatrix matrixJobElement, bool isCentered, GlmSharp.ivec2 canvasSize, out SKPoint cropOffset)
        {
            // The four bitmap corners are mapped through matrixBitmap so the output size covers
            // the whole rotated or scaled image.
            var corners = new List<SKPoint>(4)
            {
                new SKPoint(0, 0),
                new SKPoint(bitmap.Width, 0),
                new SKPoint(bitmap.Width, bitmap.Height),
                new SKPoint(0, bitmap.Height)
            };
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            foreach (var corner in corners)
            {
                var mapped = matrixBitmap.MapPoint(corner);
                minX = Math.Min(minX, mapped.X);
                minY = Math.Min(minY, mapped.Y);
                maxX = Math.Max(maxX, mapped.X);
                maxY = Math.Max(maxY, mapped.Y);
            }

            // The size is truncated to int and kept at least 1 so SKBitmap never gets a zero
            // dimension, then clipped to the canvas size.
            var width = Math.Max(1, (int)(maxX - minX));
            var cropWidth = Math.Min(width, canvasSize.x);
            var height = Math.Max(1, (int)(maxY - minY));
            var cropHeight = Math.Min(height, canvasSize.y);
            float offsetX = 0;
            float offsetY = 0;
            if (isCentered)
            {
                // With a centered position the element's left edge is TransX minus half the width;
                // a negative edge becomes a positive offset that shifts drawing back onto the
                // canvas.
                if (matrixJobElement.TransX - width / 2 < 0) offsetX = -(matrixJobElement.TransX - width / 2);
                if (matrixJobElement.TransY - height / 2 < 0) offsetY = -(matrixJobElement.TransY - height / 2);
                // The crop offset combines the centering loss from clipping with the off-canvas
                // shift, e.g. width 300, canvas 200, offset 0 gives -50.
                cropOffset = new SKPoint((cropWidth - width) / 2 + offsetX, (cropHeight - height) / 2 + offsetY);
            }
            else
            {
                // With a top-left position only a negative translation needs compensating.
                if (matrixJobElement.TransX < 0) offsetX = -matrixJobElement.TransX;
                if (matrixJobElement.TransY < 0) offsetY = -matrixJobElement.TransY;
                cropOffset = new SKPoint(offsetX, offsetY);
            }

            var result = new SKBitmap(cropWidth, cropHeight, false);
            using (var canvas = new SKCanvas(result))
            {
                // The bitmap is first moved so its center sits at the origin, so matrixBitmap
                // rotates and scales about the center, and is then moved to the middle of the
                // output minus the offset.
                var toOrigin = SKMatrix.CreateTranslation((float)(-bitmap.Width / 2d), (float)(-bitmap.Height / 2d));
                var toCenter = SKMatrix.CreateTranslation(width / 2f - offsetX, height / 2f - offsetY);
                canvas.SetMatrix(matrixBitmap.PreConcat(toOrigin).PostConcat(toCenter));
                canvas.Clear();
                // The result is returned inside the using block; only the canvas is disposed, and
                // the bitmap belongs to the caller.
                canvas.DrawBitmap(bitmap, default(SKPoint), (SKPaint)null);
                return result;
            }
        }
    }
}
