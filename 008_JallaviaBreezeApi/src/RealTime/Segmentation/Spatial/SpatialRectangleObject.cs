/*
 * Describes an axis-aligned rectangle as a spatial object: the constructor derives every geometric
 * measure once from x, y, width and height, and the pixel walkers and Contains read those stored
 * bounds. Orientation is fixed at zero and Roundness and Regularity at one, while Resolution, Max,
 * AxisPercentages and Sample stay settable.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;
using System.Collections.Generic;
using System;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial {
    public class SpatialRectangleObject : ISpatialObject {

        public RtPathList Path {
            get;
        }

        public RtRectangle BoundingBox {
            get;
        }

        public RtPixelFloat CenterPoint {
            get;
        }

        public float Resolution {
            get;
            set;
        } = 1;

        public int PixelCount {
            get;
        }

        public int X {
            get;
        }

        public int Y {
            get;
        }

        public int Height {
            get;
        }

        public int Width {
            get;
        }

        public int Max {
            get;
            set;
        } = 1;

        public int Circumference {
            get;
        }

        public float Regularity {
            get;
        }

        public float Roundness {
            get;
        }

        public float Orientation => 0;

        public float D1 {
            get;
        }

        public float D2 {
            get;
        }

        public AxisPercentageSegmentation.AxisPercentages AxisPercentages {
            get;
            set;
        }

        public Sample Sample {
            get;
            set;
        }

        public Dictionary<string, string> Attributes {
            get;
        }

        public SpatialRectangleObject(int x, int y, int w, int h) {
            Path = new RtPathList();
            // The path gets the four corners in order (x,y), (x+w,y), (x+w,y+h), (x,y+h).
            RtPath path = Path.Reset();
            path.Add(x, y);
            path.Add(x + w, y);
            path.Add(x + w, y + h);
            path.Add(x, y + h);

            BoundingBox = new RtRectangle(x, y, w, h);

            // Float division keeps half pixels: x=2 and w=5 give a center x of 4.5.
            CenterPoint = new RtPixelFloat(x + w / 2f, y + h / 2f);

            X = x;
            Y = y;
            Width = w;
            Height = h;

            // Area and perimeter in pixels, e.g. w=4 and h=3 give 12 and 14.
            PixelCount = w * h;
            Circumference = w * 2 + h * 2;

            // D1 is the longer side and D2 the shorter, so a 4 by 3 rectangle has D1=4 and D2=3.
            D1 = Math.Max(w, h);
            D2 = Math.Min(w, h);

            Roundness = 1;
            Regularity = 1;
        }

        /// <summary>
        /// Visits rows top to bottom and each row left to right over the half-open box, so the
        /// callback runs Width*Height times; a zero or negative side gives no calls.
        /// </summary>
        public void ForEveryPixel(Action<int, int> pixelCallback) {
            int xStart = BoundingBox.X;
            int yStart = BoundingBox.Y;
            int width = BoundingBox.Width;
            int height = BoundingBox.Height;
            int xEnd = xStart + width;
            int yEnd = yStart + height;
            for (int y = yStart; y < yEnd; y++) {
                for (int x = xStart; x < xEnd; x++) {
                    pixelCallback(x, y);
                }
            }
        }

        public void ForEveryPixelParallel(Action<int, int> pixelCallback) {
            int xStart = BoundingBox.X;
            int yStart = BoundingBox.Y;
            int width = BoundingBox.Width;
            int height = BoundingBox.Height;
            int xEnd = xStart + width;
            int yEnd = yStart + height;
            // The threader is given row indices 0..height; each range [start,end) is shifted by
            // yStart to real rows, and each row is walked left to right.
            new RtThreader((_, start, end) => {
                for (int i = start; i < end; i++) {
                    int y = yStart + i;
                    for (int x = xStart; x < xEnd; x++) {
                        pixelCallback(x, y);
                    }
                }
            }, -1).Execute(height);
        }

        /// <summary>
        /// Same order as ForEveryPixel, passing a constant 1 as the third argument for every pixel.
        /// </summary>
        public virtual void ForEveryPixelWithZ(Action<int, int, int> pixelCallback) {
            int xStart = BoundingBox.X;
            int yStart = BoundingBox.Y;
            int width = BoundingBox.Width;
            int height = BoundingBox.Height;
            int xEnd = xStart + width;
            int yEnd = yStart + height;
            for (int y = yStart; y < yEnd; y++) {
                for (int x = xStart; x < xEnd; x++) {
                    pixelCallback(x, y, 1);
                }
            }
        }

        public override string ToString() {
            return "X=" + X + ", Y=" + Y + ", Width=" + Width + ", Height=" + Height;
        }

        /// <summary>
        /// Compares the four bounds with the given values; this overload does not replace
        /// object.Equals.
        /// </summary>
        public bool Equals(int x, int y, int w, int h) {
            return (x == X) && (y == Y) && (w == Width) && (h == Height);
        }

        /// <summary>
        /// Right and bottom edges are exclusive: for (2,3,4,5) the point (5,7) is inside but (6,3)
        /// is not.
        /// </summary>
        public bool Contains(int x, int y) {
            return (x >= X) && (y >= Y) && (x < X + Width) && (y < Y + Height);
        }

        /// <summary>
        /// Releases the path contents and drops the sample reference.
        /// </summary>
        public void CleanUp() {
            Path.CleanUp();
            Sample = null;
        }
    }

}
