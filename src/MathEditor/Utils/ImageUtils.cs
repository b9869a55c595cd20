/*
 * Finds the smallest rectangle enclosing every pixel of an SKBitmap whose alpha is above zero, for
 * example to crop away transparent margins. Four scans start from the left, right, top and bottom
 * edges. In each scan the inner loop stops at the first visible pixel of its column or row and
 * updates running min/max bounds. The iteration counters only feed console output and do not
 * affect the result.
 */
using System.Drawing;
using SkiaSharp;

namespace Caldarix.MathEditor.Utils
{
    public static class ImageUtils
    {
        public static Rectangle GetNonTransparentBoundingBox(SKBitmap image)
        {
            System.Console.WriteLine($"bitmap2 length: image width: {image.Width}, height: {image.Height}");
            // Minimums start past the last index and maximums at 0, so without any visible pixel
            // the minimums stay above the maximums.
            var minX = image.Width;
            var minY = image.Height;
            var maxX = 0;
            var maxY = 0;

            var leftEdgeIteractionCount = 0;

            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    // Each pixel is read through GetPixel, so a fully transparent image costs four
                    // full passes over all pixels.
                    var pixel = image.GetPixel(x, y);
                    if (pixel.Alpha > 0)
                    {
                        if (x < minX)
                        {
                            minX = x;
                        }
                        if (y < minY)
                        {
                            minY = y;
                        }
                        leftEdgeIteractionCount++;
                        // The break ends only this column's inner loop; the outer loop still
                        // visits every column, so columns after the first hit still count.
                        break;
                    }
                }
            }

            System.Console.WriteLine($"bitmap2 length: leftEdgeIteractionCount: {leftEdgeIteractionCount}");

            var rightEdgeIteractionCount = 0;

            for (int x = image.Width - 1; x >= 0; x--)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    var pixel = image.GetPixel(x, y);
                    if (pixel.Alpha > 0)
                    {
                        // Visits columns from the right, so the first column with a visible pixel
                        // already sets maxX; later columns cannot raise it.
                        if (x > maxX)
                        {
                            maxX = x;
                        }
                        if (y < minY)
                        {
                            minY = y;
                        }
                        rightEdgeIteractionCount++;
                        break;
                    }
                }
            }

            System.Console.WriteLine($"bitmap2 length: rightEdgeIteractionCount: {rightEdgeIteractionCount}");

            var topEdgeIteractionCount = 0;

            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    var pixel = image.GetPixel(x, y);
                    if (pixel.Alpha > 0)
                    {
                        if (y < minY)
                        {
                            minY = y;
                        }
                        if (x < minX)
                        {
                            minX = x;
                        }
                        topEdgeIteractionCount++;
                        break;
                    }
                }
            }

            System.Console.WriteLine($"bitmap2 length: topEdgeIteractionCount: {topEdgeIteractionCount}");

            var bottomEdgeIteractionCount = 0;

            for (int y = image.Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    var pixel = image.GetPixel(x, y);
                    if (pixel.Alpha > 0)
                    {
                        // Visits rows from the bottom up, so the first row with a visible pixel
                        // sets maxY.
                        if (y > maxY)
                        {
                            maxY = y;
                        }
                        if (x < minX)
                        {
                            minX = x;
                        }
                        bottomEdgeIteractionCount++;
                        break;
                    }
                }
            }

            System.Console.WriteLine($"bitmap2 length: bottomEdgeIteractionCount: {bottomEdgeIteractionCount}");
            System.Console.WriteLine($"bitmap2 totalexecution: {leftEdgeIteractionCount + topEdgeIteractionCount + rightEdgeIteractionCount + bottomEdgeIteractionCount}");


            // Example: a fully transparent 10x10 image keeps minX = 10 and maxX = 0, so
            // Rectangle.Empty is returned.
            if (minX > maxX || minY > maxY)
            {
                return Rectangle.Empty; // The image is entirely transparent.
            }

            // Bounds are inclusive, hence the +1: visible pixels only at (2,3) and (5,7) give
            // Rectangle(2, 3, 4, 5).
            return new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }
    }
}
