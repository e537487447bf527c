/*
 * Merges several outlined shapes into one triangle mesh whose vertices carry solid and fill
 * weights. Build picks a working scale that keeps loop corners and vertex count within budget, and
 * BuildAt turns each Part into a Shape through OutlineGeometry. Shapes are then drawn in order,
 * one side at a time, as three bands. A stretch of a side that runs inside another shape's true
 * ring is drawn filled. Cover subtracts the feather rings of earlier shapes from every piece, by
 * half-plane walks for rectangles and sector slicing for ellipses. Surviving pieces go to the
 * output, and uncut columns share corner vertices. All working state is static, so one build or
 * test call runs at a time.
 */
using System;
using System.Collections.Generic;

namespace TerroritySmellatory
{
    // Builds one mesh for the union of several outlined shapes. Each shape's
    // rings are drawn column by column and every piece is cut against the
    // feathers of the shapes drawn before it, so overlapping outlines merge
    // instead of drawing over each other.
    internal static class UnionOutlineGeometry
    {
        /// <summary>
        /// Input shape in game units. Prepare multiplies its position and half size by the build
        /// scale, and skips a part whose position or angle is not finite.
        /// </summary>
        internal readonly struct Part
        {
            public readonly bool Round;   // an ellipse, or a rectangle turned by Angle
            public readonly float X;      // centre and half size, game units
            public readonly float Y;
            public readonly float HalfW;
            public readonly float HalfH;
            public readonly float Angle;  // degrees

            public Part(bool round, float x, float y, float halfW, float halfH, float angle)
            {
                Round = round; X = x; Y = y; HalfW = halfW; HalfH = halfH; Angle = angle;
            }
        }

        /// <summary>
        /// A closed ring treated as convex, with one line per edge. The round frame lets Classify,
        /// Slice and Depth work in ellipse coordinates, where the ellipse becomes the unit circle.
        /// </summary>
        private sealed class Poly
        {
            public int N;
            public double[] X = new double[0];
            public double[] Y = new double[0];
            /// <summary>
            /// Edge i runs from corner i to corner i+1. Finish fills A, B and C so that A*x+B*y+C
            /// is positive inside, whatever the winding.
            /// </summary>
            public double[] A = new double[0];
            public double[] B = new double[0];
            public double[] C = new double[0];
            /// <summary>
            /// Bounding box of the corners, used for quick rejects before any exact test.
            /// </summary>
            public double MinX, MinY, MaxX, MaxY;

            // The ellipse's frame when this ring belongs to a round shape, so
            // points can be tested without measuring them against every edge.
            public bool Round;
            public double Cx, Cy;
            public double Cos, Sin;
            public double InvRx, InvRy;
            /// <summary>
            /// Cos(pi/N) is the radius of the circle inscribed in a regular N-gon with corners on
            /// the unit circle, and Classify treats points inside it as inside the ring. For N = 32
            /// it is about 0.9952.
            /// </summary>
            public double Inner;

            /// <summary>
            /// Sets the corner count and grows the arrays only when they are too small, so a Poly
            /// reused across builds keeps its larger buffers. Entries past N are stale.
            /// </summary>
            public void Size(int n)
            {
                N = n;
                if (X.Length >= n) { return; }

                X = new double[n]; Y = new double[n];
                A = new double[n]; B = new double[n]; C = new double[n];
            }

            // Every edge's inward normal and offset, and the bounding box.
            public void Finish()
            {
                // Twice the signed shoelace area, positive for counter-clockwise corners. Its sign
                // turns each edge's left normal so that it always points inward.
                double area = 0.0;
                for (int i = 0; i < N; i++)
                {
                    int j = i + 1 == N ? 0 : i + 1;
                    area += X[i] * Y[j] - X[j] * Y[i];
                }
                double sign = area >= 0.0 ? 1.0 : -1.0;

                MinX = MinY = double.MaxValue;
                MaxX = MaxY = double.MinValue;
                for (int i = 0; i < N; i++)
                {
                    int j = i + 1 == N ? 0 : i + 1;
                    double dx = X[j] - X[i], dy = Y[j] - Y[i];
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    // A repeated corner gives the zero line (0, 0, 0), which measures every point
                    // as lying on that edge.
                    double a = length > 0.0 ? -dy * sign / length : 0.0;
                    double b = length > 0.0 ? dx * sign / length : 0.0;
                    // Example: for the counter-clockwise square (0,0), (1,0), (1,1), (0,1), edge 0
                    // gets A = 0, B = 1, C = 0, and the centre (0.5, 0.5) measures +0.5.
                    A[i] = a; B[i] = b; C[i] = -(a * X[i] + b * Y[i]);

                    if (X[i] < MinX) { MinX = X[i]; }
                    if (X[i] > MaxX) { MaxX = X[i]; }
                    if (Y[i] < MinY) { MinY = Y[i]; }
                    if (Y[i] > MaxY) { MaxY = Y[i]; }
                }
            }
        }

        // One shape of the outline, worked out once per build; all the
        // classifying and cutting afterwards is against these.
        private sealed class Shape
        {
            public bool Round;
            public int N;
            public double Cx, Cy;
            public double Cos, Sin;
            public double[] LX = new double[0], LY = new double[0];   // four loops of N corners
                                                                      // in common units, centre last
            public readonly double[] Rx = new double[Loops];            // each loop's semi axes
            public readonly double[] Ry = new double[Loops];
            public readonly float[] S = new float[Loops];  // each loop's solid and fill weights
            public readonly float[] F = new float[Loops];
            /// <summary>
            /// Loop 0's corners as a ring. Later shapes subtract it from their pieces.
            /// </summary>
            public readonly Poly Feather = new Poly();
            /// <summary>
            /// Corners halfway between loops 0 and 1. Seams, SeamNear and Cut measure sides and
            /// seams against it.
            /// </summary>
            public readonly Poly True = new Poly();

            // Mesh vertex index already emitted for each corner, plain and
            // filled, or -1.
            public int[] Shared = new int[0], SharedFill = new int[0];
            /// <summary>
            /// Mitre, FavourIn or FavourOut for each of a rectangle's four corners. Joins sets them
            /// before the sides are drawn, and BoxEnd reads them.
            /// </summary>
            public readonly int[] Join = new int[4];
        }

        // A piece being cut: a run of points in the shared buffers.
        private struct Piece
        {
            /// <summary>
            /// Start of the piece's points in _x, _y, _s and _f. Count points follow contiguously,
            /// so nothing else may Push while a piece is being built.
            /// </summary>
            public int At;
            public int Count;
            /// <summary>
            /// For an uncut column this is its corner-table index, which lets Emit reuse shared
            /// vertices; otherwise it is -1. Keep builds new pieces through Begin, so any cut
            /// clears it.
            /// </summary>
            public int Whole;
            /// <summary>
            /// Emit writes every point of a filled piece with solid 0 and fill 1, ignoring the
            /// point's own weights.
            /// </summary>
            public bool Filled;
            /// <summary>
            /// Grown by Push and compared against ring boxes to skip work.
            /// </summary>
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
        }

        /// <summary>
        /// Base tolerances in unscaled units. BuildAt scales them into _snap and _sliver.
        /// </summary>
        private const double Snap = 1e-7;
        /// <summary>
        /// Four loops per shape. Three bands lie between them, and loop 3 also borders the filled
        /// middle.
        /// </summary>
        private const int Loops = 4;

        // What Classify answers.
        private const int Outside = 0;
        private const int Inside = 1;
        private const int Straddles = 2;

        // How a rectangle's corner is joined.
        private const int Mitre = 0;
        private const int FavourIn = 1;
        private const int FavourOut = 2;

        /// <summary>
        /// _shapes holds this build's shapes in draw order. _pool keeps Shape objects between
        /// builds, with slot k serving the k-th kept shape, so their arrays are reused.
        /// </summary>
        private static readonly List<Shape> _shapes = new List<Shape>();
        private static readonly List<Shape> _pool = new List<Shape>();
        /// <summary>
        /// Output of OutlineGeometry.Build for one part, read by Prepare right after the call:
        /// corner positions and a kind byte per corner.
        /// </summary>
        private static readonly List<float> _bx = new List<float>();
        private static readonly List<float> _by = new List<float>();
        private static readonly List<byte> _bt = new List<byte>();
        private static readonly List<int> _btris = new List<int>();

        // The points of every piece, with their solid and fill weights, and
        // scratch space for per-point distances and ellipse coordinates.
        private static double[] _x = new double[1024], _y = new double[1024];
        private static float[] _s = new float[1024], _f = new float[1024];
        private static double[] _d = new double[256], _u = new double[256], _w = new double[256];
        /// <summary>
        /// Next free slot in the point buffers. Each column's drawing starts again from zero, so
        /// pieces live only until the next column. Keep appends after the pieces it reads.
        /// </summary>
        private static int _top;

        // Smallest area a piece may have and still be kept, and how close a
        // point has to be to a line to stand on it; both follow the scale.
        internal const double Sliver = 0.0001;
        private static double _sliver = Sliver;
        private static double _snap = Snap;

        // Undoes the scale the figure was built at.
        private static double _unscale = 1.0;

        // The scale the last outline was built at.
        internal static float LastScale { get; private set; } = 1f;

        /// <summary>
        /// Double buffer for Cover: the pieces left after each earlier shape. The two lists swap
        /// after every pass.
        /// </summary>
        private static readonly List<Piece> _now = new List<Piece>();
        private static readonly List<Piece> _next = new List<Piece>();

        // The stretches of the segment being drawn that lie inside other shapes.
        private static double[] _seamLo = new double[16], _seamHi = new double[16];

        // The earlier shapes a column may touch, sorted by depth.
        private static int[] _near = new int[16];
        private static double[] _depth = new double[16];
        private static int _nearCount;

        // The angular span of a piece against a round ring.
        private static bool _reachAny;
        /// <summary>
        /// Span state filled by Widen: the lowest and highest pseudo-angle seen, with the
        /// directions that gave them. _reachAny says whether any direction has been taken.
        /// </summary>
        private static double _lo, _hi;
        private static double _loU, _loW, _hiU, _hiW;
        /// <summary>
        /// Set by Reach: the reference angle, and the piece's angular extent on either side of it
        /// in radians, relative to the reference. Ray rejects corners outside this extent.
        /// </summary>
        private static double _spanRef, _spanFrom, _spanTo;
        /// <summary>
        /// Absolute angles, in the ring's ellipse frame, of the part of the piece that lies within
        /// the band. Slice turns them into corner indices.
        /// </summary>
        private static double _ringFrom, _ringTo;

        /// <summary>
        /// The caller's output lists. They are held only while BuildAt runs and are dropped in its
        /// finally block.
        /// </summary>
        private static List<float> _xs, _ys, _solid, _fill;
        private static List<int> _tris;
        /// <summary>
        /// Half the scaled feather, but at least 1e-3 times the scale; when the feather is not
        /// finite, just that floor. Seams shifts sides by this much, and SeamNear tests this far
        /// from a corner.
        /// </summary>
        private static double _step;

        /// <summary>
        /// Fills the five lists with a mesh in game units: per vertex x, y, solid and fill weights,
        /// plus index triples. The lists are cleared first. They are left empty when parts is null,
        /// has more than MaxParts entries, or no scale within seven tries gets under MaxVertices.
        /// </summary>
        internal static void Build(IList<Part> parts, float rim, float feather,
            List<float> xs, List<float> ys, List<float> solid, List<float> fill, List<int> tris)
        {
            // The scale is chosen before anything is drawn, so that the loops
            // fit the budget, and halved again while the mesh still has too
            // many vertices.
            double scale = 1.0;
            // Too many parts count as none: BuildAt then clears the lists and draws nothing.
            if (parts != null && parts.Count > MaxParts) { parts = null; }
            if (parts != null)
            {
                // Halves the scale until the summed loop corners fit LoopBudget or the scale
                // reaches 1e-3. For example, if the parts need 40,000 corners at scale 1 and
                // 30,000 at 0.5, drawing starts at 0.5.
                for (; scale > 1e-3 && LoopVertices(parts, scale) > LoopBudget; scale *= 0.5) { }
            }

            // Each try rebuilds from scratch. LastScale records the scale of the latest try, even
            // when that try ends in an empty mesh.
            for (int attempt = 0; ; attempt++)
            {
                BuildAt(parts, rim, feather, scale, xs, ys, solid, fill, tris);
                LastScale = (float)scale;

                if (xs.Count < MaxVertices) { return; }

                // Seven builds in all, the last at the starting scale divided by 64. After it the
                // lists are emptied rather than returned over budget.
                if (attempt == 6)
                {
                    xs.Clear(); ys.Clear(); solid.Clear(); fill.Clear(); tris.Clear();
                    return;
                }

                scale *= 0.5;
            }
        }

        // Most vertices the finished mesh may have.
        internal const int MaxVertices = 60000;

        // Most loop corners the shapes may have together at the chosen scale.
        internal const int LoopBudget = 36000;

        // Beyond this many parts nothing is drawn.
        internal const int MaxParts = 256;

        /// <summary>
        /// Corners OutlineGeometry would produce at this scale: four loops of Segments corners plus
        /// the centre, per part. The sum is kept in a long and capped at int.MaxValue.
        /// </summary>
        private static int LoopVertices(IList<Part> parts, double scale)
        {
            long loops = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                loops += 4 * OutlineGeometry.Segments(p.Round,
                    (float)(p.HalfW * scale), (float)(p.HalfH * scale)) + 1;
            }
            return loops > int.MaxValue ? int.MaxValue : (int)loops;
        }

        /// <summary>
        /// One complete build at a fixed scale. Everything is multiplied by the scale on the way in
        /// and divided by it in Emit on the way out, so between tries only the tessellation and the
        /// tolerances change.
        /// </summary>
        private static void BuildAt(IList<Part> parts, float rim, float feather,
            double scale, List<float> xs, List<float> ys, List<float> solid,
            List<float> fill, List<int> tris)
        {
            xs.Clear(); ys.Clear(); solid.Clear(); fill.Clear(); tris.Clear();
            _shapes.Clear();
            // No parts: the lists stay cleared.
            if (parts == null) { return; }

            float scaledRim = (float)(rim * scale), scaledFeather = (float)(feather * scale);

            for (int i = 0; i < parts.Count; i++)
            {
                // Parts that Prepare rejects are left out, so shape indices count only kept parts.
                Shape shape = Prepare(parts[i], scaledRim, scaledFeather, scale);
                if (shape != null) { _shapes.Add(shape); }
            }

            // How far in from a ring's edge seams and joins are looked for.
            _step = Math.Max(float.IsNaN(scaledFeather) || float.IsInfinity(scaledFeather)
                ? 0.0 : scaledFeather * 0.5, 1e-3 * scale);

            _unscale = 1.0 / scale;
            // Worked numbers: at scale 0.5 the sliver area becomes 0.0001 × 0.25 = 0.000025 and
            // the snap distance 5e-8, matching the halved coordinates.
            _sliver = Sliver * scale * scale;         // areas are metres squared
            _snap   = Snap * scale;
            _xs = xs; _ys = ys; _solid = solid; _fill = fill; _tris = tris;

            // The finally block drops the references to the caller's lists and resets shared state
            // even if drawing throws, so the next build starts clean.
            try
            {
                // Order matters: shape k is cut only by the feathers of shapes 0 to k-1, while
                // seams look at every other shape.
                for (int k = 0; k < _shapes.Count; k++) { Draw(k); }
            }
            finally
            {
                _xs = _ys = null; _solid = _fill = null; _tris = null;
                _shapes.Clear();
                _top = 0;
            }
        }

        // One shape's loops in common units, with its feather and true rings.
        private static Shape Prepare(Part part, float rim, float feather, double scale)
        {
            // A non-finite centre or angle drops the part. Half sizes are not checked here.
            if (!Finite(part.X) || !Finite(part.Y) || !Finite(part.Angle)) { return null; }
            float halfW = (float)(part.HalfW * scale), halfH = (float)(part.HalfH * scale);
            OutlineGeometry.Build(part.Round, halfW, halfH, rim, feather, _bx, _by, _bt, _btris);
            int segments = OutlineGeometry.Segments(part.Round, halfW, halfH);
            // OutlineGeometry must give four loops of segments corners plus one centre corner;
            // anything else drops the part. Index loop*segments+i addresses a loop and corner, and
            // 4*segments is the centre.
            if (_bx.Count != 4 * segments + 1) { return null; }

            // The pool slot is the index the shape will take in _shapes. A rejected part returns
            // before this line, so it never holds a slot.
            if (_pool.Count <= _shapes.Count) { _pool.Add(new Shape()); }
            Shape shape = _pool[_shapes.Count];
            shape.Round = part.Round;
            shape.N = segments;
            // Centre in scaled units. ToCommon rotates each local corner by Angle and then adds
            // this centre.
            shape.Cx = part.X * scale; shape.Cy = part.Y * scale;
            double angle = part.Angle * Math.PI / 180.0;
            shape.Cos = Math.Cos(angle); shape.Sin = Math.Sin(angle);

            // Arrays only grow. The Shared tables are reset to -1 below on every build, because
            // their vertex numbers refer to this build's output lists.
            int corners = 4 * segments + 1;
            if (shape.LX.Length < corners)
            {
                shape.LX = new double[corners];
                shape.LY = new double[corners];
                shape.Shared = new int[corners];
                shape.SharedFill = new int[corners];
            }

            for (int i = 0; i < corners; i++)
            {
                ToCommon(shape, _bx[i], _by[i], out shape.LX[i], out shape.LY[i]);
                shape.Shared[i] = -1; shape.SharedFill[i] = -1;
            }

            // A round loop's semi axes are read off its first corner and the
            // corner a quarter turn on; a rectangle's off its third corner.
            int quarter = Math.Max(1, (int)Math.Round(segments / 4.0));
            // Sine of the angle of corner quarter, used to recover the vertical semi axis when
            // that corner is not at a right angle. Math.Round rounds halves to even: with 18
            // segments quarter is 4 (from 4.5), at 80 degrees, so its y is divided by about 0.985.
            double quarterSin = Math.Sin(2.0 * Math.PI * quarter / segments);
            for (int loop = 0; loop < Loops; loop++)
            {
                // Each loop's kind byte is read from its first corner. Kind 1 gives solid weight
                // 1, kind 2 gives fill weight 1, and any other kind leaves both at 0.
                byte kind = _bt[loop * segments];
                shape.S[loop] = kind == 1 ? 1f : 0f;
                shape.F[loop] = kind == 2 ? 1f : 0f;
                if (part.Round)
                {
                    shape.Rx[loop] = _bx[loop * segments];
                    shape.Ry[loop] = _by[loop * segments + quarter] / quarterSin;
                }
                else
                {
                    // Corner 2 is the (+,+) corner in BoxEnd's sign convention, so its coordinates
                    // are the loop's half width and half height.
                    shape.Rx[loop] = _bx[loop * segments + 2];
                    shape.Ry[loop] = _by[loop * segments + 2];
                }
            }

            // Both rings take the first segments corners, in common units. The true ring averages
            // each loop 0 corner with the same corner on loop 1.
            Poly featherPoly = shape.Feather, truePoly = shape.True;
            featherPoly.Size(segments); truePoly.Size(segments);
            for (int i = 0; i < segments; i++)
            {
                featherPoly.X[i] = shape.LX[i]; featherPoly.Y[i] = shape.LY[i];
                truePoly.X[i] = (shape.LX[i] + shape.LX[segments + i]) * 0.5;
                truePoly.Y[i] = (shape.LY[i] + shape.LY[segments + i]) * 0.5;
            }
            featherPoly.Finish(); truePoly.Finish();
            // The feather ring's frame uses loop 0's semi axes, and the true ring's frame uses the
            // mean of loops 0 and 1, matching the corners each ring took.
            Frame(shape, featherPoly, shape.Rx[0], shape.Ry[0]);
            Frame(shape, truePoly, (shape.Rx[0] + shape.Rx[1]) * 0.5,
                (shape.Ry[0] + shape.Ry[1]) * 0.5);
            return shape;
        }

        /// <summary>
        /// Copies the shape's centre and rotation into a ring so it can be tested in ellipse
        /// coordinates. A rectangle, or a zero semi axis, leaves the ring treated as a polygon.
        /// </summary>
        private static void Frame(Shape shape, Poly poly, double rx, double ry)
        {
            poly.Round = shape.Round && rx > 0.0 && ry > 0.0;
            poly.Cx = shape.Cx;
            poly.Cy = shape.Cy;
            poly.Cos = shape.Cos;
            poly.Sin = shape.Sin;
            poly.InvRx = rx > 0.0 ? 1.0 / rx : 0.0;
            poly.InvRy = ry > 0.0 ? 1.0 / ry : 0.0;
            // Needs N, which Size has set before this is called.
            poly.Inner = Math.Cos(Math.PI / poly.N);
        }

        /// <summary>
        /// Converts local shape coordinates to the common scaled frame: rotate by the shape's
        /// angle, then move to its centre.
        /// </summary>
        private static void ToCommon(Shape shape, double lx, double ly, out double x, out double y)
        {
            x = shape.Cx + shape.Cos * lx - shape.Sin * ly;
            y = shape.Cy + shape.Sin * lx + shape.Cos * ly;
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// An empty piece starting at the current buffer top, with an inverted box so the first
        /// Push sets it.
        /// </summary>
        private static Piece Begin()
        {
            return new Piece
            {
                At = _top, Whole = -1,
                MinX = double.MaxValue, MinY = double.MaxValue,
                MaxX = double.MinValue, MaxY = double.MinValue
            };
        }

        private static void Push(ref Piece piece, double x, double y, float s, float f)
        {
            // The buffers double when full. Pieces refer to points by index, so growth does not
            // disturb pieces already made.
            if (_top == _x.Length)
            {
                int size = _x.Length * 2;
                Array.Resize(ref _x, size);
                Array.Resize(ref _y, size);
                Array.Resize(ref _s, size);
                Array.Resize(ref _f, size);
            }
            _x[_top] = x; _y[_top] = y; _s[_top] = s; _f[_top] = f;
            _top++;
            piece.Count++;
            if (x < piece.MinX) { piece.MinX = x; }
            if (x > piece.MaxX) { piece.MaxX = x; }
            if (y < piece.MinY) { piece.MinY = y; }
            if (y > piece.MaxY) { piece.MaxY = y; }
        }

        /// <summary>
        /// Grows the per-point scratch arrays to at least n, at least doubling them. The old
        /// contents are lost, so the ellipse coordinates Classify left in _u and _w survive only
        /// until a call needs more room.
        /// </summary>
        private static void Scratch(int n)
        {
            if (_d.Length >= n) { return; }
            int size = Math.Max(n, _d.Length * 2);
            _d = new double[size];
            _u = new double[size];
            _w = new double[size];
        }

        /// <summary>
        /// Unsigned shoelace area of the piece's polygon.
        /// </summary>
        private static double Area(Piece piece)
        {
            double area = 0.0;
            for (int end = piece.At + piece.Count, i = piece.At; i < end; i++)
            {
                int j = i + 1 == end ? piece.At : i + 1;
                area += _x[i] * _y[j] - _x[j] * _y[i];
            }
            return Math.Abs(area) * 0.5;
        }

        /// <summary>
        /// Fewer than three points, or an area at or below _sliver, counts as nothing.
        /// </summary>
        private static bool Kept(Piece piece)
        {
            return piece.Count >= 3 && Area(piece) > _sliver;
        }

        // Every point's signed distance from a line, into _d.
        private static void Distances(Piece piece, double a, double b, double c, out double lo, out double hi)
        {
            // _d is indexed from 0 at the piece's first point. Keep must therefore run on the same
            // piece before another Distances call.
            Scratch(piece.Count);
            lo = double.MaxValue;
            hi = double.MinValue;
            for (int i = 0; i < piece.Count; i++)
            {
                double distance = a * _x[piece.At + i] + b * _y[piece.At + i] + c;
                // Points within _snap of the line count as on it. Keep then keeps them on both
                // sides and inserts no crossing there, which avoids near-duplicate points.
                if (distance > -_snap && distance < _snap) { distance = 0.0; }
                _d[i] = distance;
                if (distance < lo) { lo = distance; }
                if (distance > hi) { hi = distance; }
            }
        }

        // The part of a piece on one side of the line Distances measured.
        private static Piece Keep(Piece piece, double sign)
        {
            // Walks each edge once. It keeps each point whose sign-adjusted distance is not
            // negative, and adds the crossing point where an edge changes side, interpolating the
            // weights as well as the position.
            Piece kept = Begin();
            kept.Filled = piece.Filled;
            for (int i = 0; i < piece.Count; i++)
            {
                int j = i + 1 == piece.Count ? 0 : i + 1;
                double di = _d[i] * sign;
                double dj = _d[j] * sign;
                int pi = piece.At + i;
                int pj = piece.At + j;
                if (di >= 0.0)
                {
                    Push(ref kept, _x[pi], _y[pi], _s[pi], _f[pi]);
                }
                if (di > 0.0 && dj < 0.0 || di < 0.0 && dj > 0.0)
                {
                    // Example: distances 1 and -3 give t = 1/(1+3) = 0.25, a quarter of the way
                    // from point i to point j.
                    double t = di / (di - dj);
                    Push(ref kept, _x[pi] + t * (_x[pj] - _x[pi]), _y[pi] + t * (_y[pj] - _y[pi]),
                        (float)(_s[pi] + t * (_s[pj] - _s[pi])), (float)(_f[pi] + t * (_f[pj] - _f[pi])));
                }
            }
            return kept;
        }

        /// <summary>
        /// Keeps the side where A*x+B*y+C is zero or more. A piece wholly on that side is returned
        /// as is, keeping its Whole index; one wholly off it becomes an empty piece.
        /// </summary>
        private static Piece ClipHalfPlane(Piece piece, double a, double b, double c)
        {
            double lo, hi;
            Distances(piece, a, b, c, out lo, out hi);
            if (lo >= 0.0) { return piece; }
            if (hi <= 0.0) { return Begin(); }
            return Keep(piece, 1.0);
        }

        // Takes a convex ring away from a piece edge by edge; what falls
        // outside each edge is collected.
        private static void Walk(Piece piece, Poly poly, int first, int count, List<Piece> outside)
        {
            // Polygon lines measure positive inside. Each edge therefore splits the outside part
            // off into outside, and the walk carries on with the inside part. Whatever survives
            // every edge lies inside the ring and is dropped. With first 0 and count N, every edge
            // is used.
            Piece rest = piece;
            for (int n = 0; n < count; n++)
            {
                int edge = first + n;
                if (edge >= poly.N) { edge -= poly.N; }
                double lo, hi;
                Distances(rest, poly.A[edge], poly.B[edge], poly.C[edge], out lo, out hi);
                if (lo >= 0.0) { continue; }
                // Wholly outside this edge means wholly outside the convex ring, so the rest goes
                // out uncut.
                if (hi <= 0.0)
                {
                    outside.Add(rest);
                    return;
                }
                Piece cut = Keep(rest, -1.0);
                if (Kept(cut)) { outside.Add(cut); }
                rest = Keep(rest, 1.0);
                // Stops once the inside remainder is a sliver.
                if (!Kept(rest)) { return; }
            }
        }

        // Takes a round ring away from a piece that does not hold its centre,
        // cutting the piece into sectors along the rays through the ring's
        // corners and each sector against its own edge.
        private static void Slice(Piece piece, Poly poly, List<Piece> outside)
        {
            // Reach needs the _u and _w that Classify left for this piece and ring, so it runs
            // before any Distances call can grow the scratch arrays. When it returns false,
            // nothing is added.
            if (!Reach(piece, poly)) { return; }
            // Corner v of the ring is taken to lie at angle 2*pi*v/N in the ellipse frame, so
            // multiplying an angle by this gives a corner index. With N = 32, an angle of 0.5
            // radians gives 2.546, floored to corner 2.
            double perRadian = poly.N / (2.0 * Math.PI);
            int from = (int)Math.Floor(_ringFrom * perRadian);
            int to = (int)Math.Floor(_ringTo * perRadian);
            // At most N sectors are visited, even when the span wraps.
            if (to - from >= poly.N) { to = from + poly.N - 1; }

            Piece rest = piece;
            double a, b, c;
            // If the ray through corner from crosses the piece, it splits off the part lying
            // before the first sector, and Uniform judges that part whole. If the ray falls
            // outside the piece's span, the whole piece enters the loop.
            if (Ray(poly, from, perRadian, out a, out b, out c))
            {
                double lo, hi;
                Distances(rest, a, b, c, out lo, out hi);
                if (lo < 0.0 && hi > 0.0)
                {
                    Uniform(Keep(rest, -1.0), poly, outside);
                    rest = Keep(rest, 1.0);
                }
                else if (hi <= 0.0)
                {
                    Uniform(rest, poly, outside);
                    return;
                }
            }

            // Each pass cuts off the sector between rays v and v+1, whose outer boundary is ring
            // edge v mod N.
            for (int v = from; v <= to && rest.Count >= 3; v++)
            {
                int edge = (v % poly.N + poly.N) % poly.N;
                Piece sector = rest;
                if (Ray(poly, v + 1, perRadian, out a, out b, out c))
                {
                    double lo, hi;
                    Distances(rest, a, b, c, out lo, out hi);
                    // The remainder lies wholly before ray v+1, so all of it is this sector.
                    if (hi <= 0.0)
                    {
                        rest = Begin();
                    }
                    else
                    {
                        // Nothing of the remainder lies before ray v+1, so this sector is empty.
                        if (!(lo < 0.0)) { continue; }
                        sector = Keep(rest, -1.0);
                        rest = Keep(rest, 1.0);
                    }
                }
                else
                {
                    // Ray v+1 falls outside the piece's span, so the whole remainder belongs to
                    // this sector.
                    rest = Begin();
                }

                if (sector.Count >= 3)
                {
                    double edgeLo, edgeHi;
                    // The sector's points outside edge v go to outside. A sector wholly inside the
                    // edge is dropped, and a cut-off part is kept only if it is not a sliver.
                    Distances(sector, poly.A[edge], poly.B[edge], poly.C[edge], out edgeLo, out edgeHi);
                    if (edgeHi <= 0.0)
                    {
                        outside.Add(sector);
                    }
                    else if (edgeLo < 0.0)
                    {
                        Piece cut = Keep(sector, -1.0);
                        if (Kept(cut)) { outside.Add(cut); }
                    }
                }
            }

            // Uniform judges whatever lies past the last ray as a whole.
            if (rest.Count >= 3) { Uniform(rest, poly, outside); }
        }

        // The ray from the ring's centre through one of its corners, if that
        // corner lies within the span the piece covers.
        private static bool Ray(Poly poly, int vertex, double perRadian, out double a, out double b, out double c)
        {
            // Wraps the corner's angle relative to _spanRef into [-pi, pi) and requires it to lie
            // strictly inside the piece's extent. Example: with _spanRef 0.1 and a corner angle of
            // 6.2, the relative angle wraps from 6.1 to about -0.18.
            a = b = c = 0.0;
            double angle = vertex / perRadian - _spanRef;
            angle -= 2.0 * Math.PI * Math.Floor((angle + Math.PI) / (2.0 * Math.PI));
            if (angle <= _spanFrom || angle >= _spanTo) { return false; }

            int i = (vertex % poly.N + poly.N) % poly.N;
            double dx = poly.X[i] - poly.Cx;
            double dy = poly.Y[i] - poly.Cy;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0.0) { return false; }
            // The line's positive side is to the left of the centre-to-corner direction. Slice
            // keeps the negative side, through Keep with -1, as the part before the ray.
            a = -dy / length;
            b = dx / length;
            c = -(a * poly.Cx + b * poly.Cy);
            return true;
        }

        // Keeps a piece lying wholly in one sector when its middle is outside
        // the ring's inscribed circle.
        private static void Uniform(Piece piece, Poly poly, List<Piece> outside)
        {
            // Uses the mean of the points, in the ring's ellipse frame, as the piece's middle. A
            // piece whose middle lies inside the inscribed circle, or that is a sliver, is
            // dropped.
            if (piece.Count < 3) { return; }
            double sumX = 0.0, sumY = 0.0;
            for (int i = 0; i < piece.Count; i++)
            {
                sumX += _x[piece.At + i];
                sumY += _y[piece.At + i];
            }
            double dx = sumX / piece.Count - poly.Cx;
            double dy = sumY / piece.Count - poly.Cy;
            double u = (dx * poly.Cos + dy * poly.Sin) * poly.InvRx;
            double w = (dy * poly.Cos - dx * poly.Sin) * poly.InvRy;
            if (u * u + w * w > poly.Inner * poly.Inner && Kept(piece))
            {
                outside.Add(piece);
            }
        }

        // The angles a piece covers, and the part of them where it meets the
        // band between the ring's inscribed circle and the ring itself; uses
        // the ellipse coordinates Classify left in _u and _w.
        private static bool Reach(Piece piece, Poly poly)
        {
            // The sum of the ellipse coordinates is the reference direction, pointing from the
            // centre toward the piece's mean point.
            int n = piece.Count;
            double innerSq = poly.Inner * poly.Inner;
            double refU = 0.0, refW = 0.0;
            for (int i = 0; i < n; i++)
            {
                refU += _u[i];
                refW += _w[i];
            }

            _reachAny = false;
            // First pass: the angular extent of all the piece's points around the reference.
            for (int i = 0; i < n; i++) { Widen(_u[i], _w[i], refU, refW); }
            if (!_reachAny) { return false; }

            _spanRef = Math.Atan2(refW, refU);
            // Converts the extent to real angles relative to the reference, using atan2 of the
            // cross and dot products of the reference with the extreme directions.
            _spanFrom = Math.Atan2(refU * _loW - refW * _loU, refU * _loU + refW * _loW);
            _spanTo = Math.Atan2(refU * _hiW - refW * _hiU, refU * _hiU + refW * _hiW);

            _reachAny = false;
            for (int i = 0; i < n; i++)
            {
                double u = _u[i];
                double w = _w[i];
                double r2 = u * u + w * w;
                // Second pass: only directions where the piece meets the band between the
                // inscribed circle and the unit circle. These are corners in the band and edge
                // crossings with either circle.
                if (r2 > innerSq && r2 <= 1.0) { Widen(u, w, refU, refW); }

                int next = i + 1 == n ? 0 : i + 1;
                double du = _u[next] - u;
                double dw = _w[next] - w;
                double qa = du * du + dw * dw;
                if (qa <= 0.0) { continue; }
                double qb = 2.0 * (u * du + w * dw);
                Cross(u, w, du, dw, qa, qb, r2 - innerSq, refU, refW);
                Cross(u, w, du, dw, qa, qb, r2 - 1.0, refU, refW);
            }
            if (!_reachAny) { return false; }

            _ringFrom = _spanRef + Math.Atan2(refU * _loW - refW * _loU, refU * _loU + refW * _loW);
            _ringTo = _spanRef + Math.Atan2(refU * _hiW - refW * _hiU, refU * _hiU + refW * _hiW);
            // Turned into absolute angles by adding the reference. _ringTo is kept at least equal
            // to _ringFrom.
            if (_ringTo < _ringFrom) { _ringTo = _ringFrom; }
            return true;
        }

        // Where an edge crosses a circle, given as a quadratic in the edge's parameter.
        private static void Cross(double au, double aw, double eu, double ew,
            double qa, double qb, double qc, double ru, double rw)
        {
            // Solves qa*t^2 + qb*t + qc = 0 for |a + t*e|^2 = r^2, where qc = |a|^2 - r^2. Each
            // root within the edge, t in [0, 1], widens the span.
            double discriminant = qb * qb - 4.0 * qa * qc;
            if (discriminant < 0.0) { return; }
            double root = Math.Sqrt(discriminant);
            double t0 = (-qb - root) / (2.0 * qa);
            double t1 = (-qb + root) / (2.0 * qa);
            if (t0 >= 0.0 && t0 <= 1.0) { Widen(au + t0 * eu, aw + t0 * ew, ru, rw); }
            if (t1 >= 0.0 && t1 <= 1.0) { Widen(au + t1 * eu, aw + t1 * ew, ru, rw); }
        }

        // Grows the span by one direction, measured as a pseudo-angle from the reference.
        private static void Widen(double u, double w, double ru, double rw)
        {
            // A pseudo-angle: cross/(|cross|+|dot|) on the forward half, running on toward 2 and
            // -2 behind. It grows with the true angle, so comparing pseudo-angles ranks directions
            // without atan2. Example: 90 degrees from the reference gives 1, and 135 degrees gives
            // 1.5.
            double cross = ru * w - rw * u;
            double dot = ru * u + rw * w;
            double sum = Math.Abs(cross) + Math.Abs(dot);
            // A zero direction is ignored.
            if (sum <= 0.0) { return; }
            double pseudo = dot >= 0.0 ? cross / sum
                : cross >= 0.0 ? 2.0 - cross / sum : -2.0 - cross / sum;

            if (!_reachAny)
            {
                _reachAny = true;
                _lo = _hi = pseudo;
                _loU = _hiU = u;
                _loW = _hiW = w;
                return;
            }
            if (pseudo < _lo)
            {
                _lo = pseudo;
                _loU = u;
                _loW = w;
            }
            if (pseudo > _hi)
            {
                _hi = pseudo;
                _hiU = u;
                _hiW = w;
            }
        }

        // Whether a piece is outside a ring, inside it or straddles it.
        private static int Classify(Piece piece, Poly poly, out bool holdsCentre)
        {
            // Returns Outside, Inside or Straddles. Only round rings are decided exactly; a
            // polygon ring that overlaps the piece's box always gives Straddles and is left to
            // Walk. Fills _u and _w, which Slice relies on.
            holdsCentre = false;
            if (piece.MaxX < poly.MinX || piece.MinX > poly.MaxX || piece.MaxY < poly.MinY || piece.MinY > poly.MaxY)
            {
                return Outside;
            }
            if (!poly.Round) { return Straddles; }

            int n = piece.Count;
            Scratch(n);
            // Shrunk slightly so that points on the inscribed circle are not counted as inside.
            double innerSq = poly.Inner * 0.999999;
            innerSq *= innerSq;
            bool allInside = true;
            bool anyTouches = false;
            for (int i = 0; i < n; i++)
            {
                double dx = _x[piece.At + i] - poly.Cx;
                double dy = _y[piece.At + i] - poly.Cy;
                double u = (dx * poly.Cos + dy * poly.Sin) * poly.InvRx;
                double w = (dy * poly.Cos - dx * poly.Sin) * poly.InvRy;
                _u[i] = u;
                _w[i] = w;
                double r2 = u * u + w * w;
                if (r2 > innerSq) { allInside = false; }
                // 1.000002000001 is 1.000001 squared, so a point up to a millionth outside the
                // unit circle still counts as touching.
                if (r2 <= 1.000002000001) { anyTouches = true; }
            }
            // When every point is within the inscribed circle, so is the piece, and it lies inside
            // the ring.
            if (allInside) { return Inside; }

            bool turnsLeft = false;
            bool turnsRight = false;
            double nearest = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                int next = i + 1 == n ? 0 : i + 1;
                double u = _u[i];
                double w = _w[i];
                double du = _u[next] - u;
                double dw = _w[next] - w;
                // Sign of the cross product of each edge with its start point. When every sign is
                // the same, the ring's centre lies on the same side of every edge, so a convex
                // piece holds it.
                double side = dw * u - du * w;
                if (side > 0.0) { turnsLeft = true; }
                else if (side < 0.0) { turnsRight = true; }

                // Closest approach of each edge to the centre, clamped to the segment. It is
                // needed only when no point touches the ellipse.
                if (!anyTouches)
                {
                    double lengthSq = du * du + dw * dw;
                    double t = lengthSq > 0.0 ? -(u * du + w * dw) / lengthSq : 0.0;
                    t = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
                    double cu = u + t * du;
                    double cw = w + t * dw;
                    double distanceSq = cu * cu + cw * cw;
                    if (distanceSq < nearest) { nearest = distanceSq; }
                }
            }
            holdsCentre = !(turnsLeft && turnsRight);
            // Outside only when the piece holds no centre, has no point in the ellipse and has no
            // edge coming within it.
            if (!holdsCentre && !anyTouches && nearest > 1.000002000001) { return Outside; }
            return Straddles;
        }

        // Takes a ring away from a piece that straddles it.
        private static void Subtract(Piece piece, Poly poly, bool holdsCentre, List<Piece> outside)
        {
            // Polygon rings go through Walk. Round rings go through Slice, which needs a piece
            // that does not surround the centre.
            if (!poly.Round)
            {
                Walk(piece, poly, 0, poly.N, outside);
                return;
            }
            if (!holdsCentre)
            {
                Slice(piece, poly, outside);
                return;
            }

            // A piece holding the centre is halved through it first.
            double a = -poly.Sin;
            // Line through the centre along the ring's local x axis. After the cut, each half has
            // the centre on its edge rather than inside it.
            double b = poly.Cos;
            double c = -(a * poly.Cx + b * poly.Cy);
            double lo, hi;
            Distances(piece, a, b, c, out lo, out hi);
            // upper is the side where the distance is not negative, and lower is the rest. A piece
            // wholly on one side makes the other half empty.
            Piece upper = lo >= 0.0 ? piece : hi <= 0.0 ? Begin() : Keep(piece, 1.0);
            Piece lower = hi <= 0.0 ? piece : lo >= 0.0 ? Begin() : Keep(piece, -1.0);
            SliceHalf(upper, poly, outside);
            SliceHalf(lower, poly, outside);
        }

        /// <summary>
        /// Reclassifies a half, which also refills _u and _w for Slice. A half lying inside the
        /// inscribed circle is dropped.
        /// </summary>
        private static void SliceHalf(Piece half, Poly poly, List<Piece> outside)
        {
            if (half.Count < 3) { return; }
            bool holdsCentre;
            if (Classify(half, poly, out holdsCentre) != Straddles) { return; }
            Slice(half, poly, outside);
        }

        /// <summary>
        /// Draws shape k. Each side's column is split along the side by seams and across it into
        /// three bands, and Cover cuts earlier feathers away from every piece. Round shapes add a
        /// filled centre triangle per side; rectangles add one filled centre piece.
        /// </summary>
        private static void Draw(int k)
        {
            Shape shape = _shapes[k];
            int n = shape.N;
            // Joins reads the seams near each corner, and BoxQuad needs the result, so it runs
            // before any column.
            if (!shape.Round) { Joins(k); }

            for (int i = 0; i < n; i++)
            {
                // A column wholly inside an earlier feather is not drawn at all. Near also fills
                // the near list that Cover uses for this column.
                if (!Near(k, i)) { continue; }
                int seams = Seams(k, i);
                // A round side lying inside another shape along its full length becomes one filled
                // wedge from the centre to loop 0. The wedge replaces its bands and its centre
                // triangle.
                if (shape.Round && seams == 1 && _seamLo[0] <= 0.0 && _seamHi[0] >= 1.0)
                {
                    Wedge(k, i);
                    continue;
                }

                // Walks the seams in order: the stretch before each seam is drawn plain, and the
                // seam itself filled. With one seam [0.3, 0.6], a band gets columns [0, 0.3]
                // plain, [0.3, 0.6] filled and [0.6, 1] plain.
                for (int band = 0; band < 3; band++)
                {
                    double at = 0.0;
                    for (int s = 0; s <= seams; s++)
                    {
                        double lo = s < seams ? _seamLo[s] : 1.0;
                        double hi = s < seams ? _seamHi[s] : 1.0;
                        // Only a side with no seams makes whole columns, which may share vertices.
                        if (lo > at) { Column(k, i, band, at, lo, false, seams == 0); }
                        if (s < seams && hi > lo) { Column(k, i, band, lo, hi, true, false); }
                        at = hi;
                    }
                }
                // Drawn against the same near list as the bands.
                if (shape.Round) { FillColumn(k, i); }
            }

            if (shape.Round) { return; }

            // A rectangle's inside is one filled piece.
            _top = 0;
            // The rectangle's centre piece is loop 3's corners. It is checked against every
            // earlier shape, since its extent is not tied to one column.
            Piece centre = Begin();
            for (int i = 0; i < n; i++)
            {
                Push(ref centre, shape.LX[3 * n + i], shape.LY[3 * n + i], shape.S[3], shape.F[3]);
            }
            centre.Filled = true;
            _nearCount = 0;
            for (int j = 0; j < k; j++) { AddNear(j); }
            Cover(k, centre);
        }

        // Collects the earlier shapes one column may touch, nearest first;
        // false when an earlier shape covers the column entirely.
        private static bool Near(int k, int i)
        {
            // Rectangles take every earlier shape, unsorted. A round shape tests the triangle from
            // its centre to side i on loop 0 against each earlier feather: Inside ends the column,
            // Straddles adds the shape and Outside skips it.
            _nearCount = 0;
            Shape shape = _shapes[k];
            if (!shape.Round)
            {
                for (int j = 0; j < k; j++) { AddNear(j); }
                return true;
            }
            // The first shape has nothing before it.
            if (k == 0) { return true; }

            _top = 0;
            int n = shape.N;
            int next = i + 1 == n ? 0 : i + 1;
            Piece wedge = Begin();
            Push(ref wedge, shape.LX[4 * n], shape.LY[4 * n], 0f, 0f);
            Push(ref wedge, shape.LX[i], shape.LY[i], 0f, 0f);
            Push(ref wedge, shape.LX[next], shape.LY[next], 0f, 0f);
            for (int j = 0; j < k; j++)
            {
                bool holdsCentre;
                int kind = Classify(wedge, _shapes[j].Feather, out holdsCentre);
                if (kind == Inside) { return false; }
                if (kind == Straddles) { AddNear(j); }
            }

            double midX = (shape.LX[i] + shape.LX[next]) * 0.5;
            double midY = (shape.LY[i] + shape.LY[next]) * 0.5;
            for (int m = 0; m < _nearCount; m++)
            {
                // Depth of the side's midpoint in each near shape's feather.
                _depth[m] = Depth(_shapes[_near[m]].Feather, midX, midY);
            }
            // Insertion sort by depth, smallest first, so the shape whose feather the midpoint
            // lies deepest inside is subtracted first. Equal depths keep their order.
            for (int m = 1; m < _nearCount; m++)
            {
                int index = _near[m];
                double depth = _depth[m];
                int at = m;
                for (; at > 0 && _depth[at - 1] > depth; at--)
                {
                    _near[at] = _near[at - 1];
                    _depth[at] = _depth[at - 1];
                }
                _near[at] = index;
                _depth[at] = depth;
            }
            return true;
        }

        // How far a point is outside a ring, relative to its size.
        private static double Depth(Poly poly, double x, double y)
        {
            // For a round ring, the normalised radius minus 1, negative inside. Example: a point
            // 0.8 of the way from the centre to the ellipse gives -0.2.
            if (poly.Round)
            {
                double dx = x - poly.Cx;
                double dy = y - poly.Cy;
                double u = (dx * poly.Cos + dy * poly.Sin) * poly.InvRx;
                double w = (dy * poly.Cos - dx * poly.Sin) * poly.InvRy;
                return Math.Sqrt(u * u + w * w) - 1.0;
            }
            // For a polygon, the largest distance outside any edge, negative inside. It is divided
            // by the longer side of the ring's box, with a floor of 1e-9, so the result is
            // relative to the ring's size.
            double depth = double.MinValue;
            for (int i = 0; i < poly.N; i++)
            {
                depth = Math.Max(depth, -(poly.A[i] * x + poly.B[i] * y + poly.C[i]));
            }
            return depth / Math.Max(1e-9, Math.Max(poly.MaxX - poly.MinX, poly.MaxY - poly.MinY));
        }

        /// <summary>
        /// Appends to _near, doubling _near and _depth together when full.
        /// </summary>
        private static void AddNear(int j)
        {
            if (_nearCount == _near.Length)
            {
                Array.Resize(ref _near, _nearCount * 2);
                Array.Resize(ref _depth, _nearCount * 2);
            }
            _near[_nearCount++] = j;
        }

        // One band of one side, between two fractions along it.
        private static void Column(int k, int i, int band, double from, double to, bool seam, bool whole)
        {
            // Builds the band's quad for side i and trims it to the fractions from..to along the
            // side with lines from Cut. Slivers are dropped unless the column is whole, and the
            // rest goes to Cover.
            Shape shape = _shapes[k];
            _top = 0;
            Piece piece = shape.Round ? RoundQuad(shape, i, band) : BoxQuad(shape, i, band);
            if (from > 0.0)
            {
                double a, b, c;
                // Keeps the part at or beyond fraction from. The negated line at to then keeps the
                // part at or before that fraction.
                Cut(shape, i, from, out a, out b, out c);
                piece = ClipHalfPlane(piece, a, b, c);
            }
            if (to < 1.0 && piece.Count >= 3)
            {
                double a, b, c;
                Cut(shape, i, to, out a, out b, out c);
                piece = ClipHalfPlane(piece, -a, -b, -c);
            }
            if (piece.Count < 3) { return; }
            // A whole column skips the sliver test.
            if (!whole && Area(piece) <= _sliver) { return; }
            piece.Filled = seam;
            // Only round shapes use shared vertices. Index band*N + i lets Emit find the quad
            // between loops band and band+1.
            piece.Whole = whole && shape.Round ? band * shape.N + i : -1;
            Cover(k, piece);
        }

        /// <summary>
        /// Triangle from the centre corner to side i on loop 3, filled and carrying loop 3's
        /// weights. Whole 3*N + i tells Emit to use the shared centre triangle.
        /// </summary>
        private static void FillColumn(int k, int i)
        {
            Shape shape = _shapes[k];
            _top = 0;
            int n = shape.N;
            int next = i + 1 == n ? 0 : i + 1;
            Piece piece = Begin();
            Push(ref piece, shape.LX[4 * n], shape.LY[4 * n], shape.S[3], shape.F[3]);
            Push(ref piece, shape.LX[3 * n + i], shape.LY[3 * n + i], shape.S[3], shape.F[3]);
            Push(ref piece, shape.LX[3 * n + next], shape.LY[3 * n + next], shape.S[3], shape.F[3]);
            piece.Filled = true;
            piece.Whole = 3 * n + i;
            Cover(k, piece);
        }

        // A column lying entirely inside another shape: filled from the centre
        // to the outer loop.
        private static void Wedge(int k, int i)
        {
            // Filled, with fill weight 1 and solid 0. Whole 4*N + i tells Emit to use the centre
            // and the filled copies of loop 0's corners.
            Shape shape = _shapes[k];
            _top = 0;
            int n = shape.N;
            int next = i + 1 == n ? 0 : i + 1;
            Piece piece = Begin();
            Push(ref piece, shape.LX[4 * n], shape.LY[4 * n], 0f, 1f);
            Push(ref piece, shape.LX[i], shape.LY[i], 0f, 1f);
            Push(ref piece, shape.LX[next], shape.LY[next], 0f, 1f);
            piece.Filled = true;
            piece.Whole = 4 * n + i;
            Cover(k, piece);
        }

        /// <summary>
        /// Quad between loop band and loop band+1 over side i. Each end takes its own loop's
        /// weights, which Keep interpolates when it cuts.
        /// </summary>
        private static Piece RoundQuad(Shape shape, int i, int band)
        {
            int n = shape.N;
            int next = i + 1 == n ? 0 : i + 1;
            int inner = band * n;
            int outer = (band + 1) * n;
            Piece piece = Begin();
            Push(ref piece, shape.LX[inner + i], shape.LY[inner + i], shape.S[band], shape.F[band]);
            Push(ref piece, shape.LX[inner + next], shape.LY[inner + next], shape.S[band], shape.F[band]);
            Push(ref piece, shape.LX[outer + next], shape.LY[outer + next], shape.S[band + 1], shape.F[band + 1]);
            Push(ref piece, shape.LX[outer + i], shape.LY[outer + i], shape.S[band + 1], shape.F[band + 1]);
            return piece;
        }

        /// <summary>
        /// Rectangle quad for one side and band, built from semi axes and corner joins rather than
        /// the stored corners. The side runs from corner side to corner (side+1) &amp; 3, so four
        /// sides are assumed.
        /// </summary>
        private static Piece BoxQuad(Shape shape, int side, int band)
        {
            int start = side;
            int end = (side + 1) & 3;
            Piece piece = Begin();
            double x, y;
            BoxEnd(shape, side, start, band, false, out x, out y);
            Push(ref piece, x, y, shape.S[band], shape.F[band]);
            BoxEnd(shape, side, end, band, true, out x, out y);
            Push(ref piece, x, y, shape.S[band], shape.F[band]);
            BoxEnd(shape, side, end, band + 1, true, out x, out y);
            Push(ref piece, x, y, shape.S[band + 1], shape.F[band + 1]);
            BoxEnd(shape, side, start, band + 1, false, out x, out y);
            Push(ref piece, x, y, shape.S[band + 1], shape.F[band + 1]);
            return piece;
        }

        // A rectangle side's end at one loop, following the corner's join.
        private static void BoxEnd(Shape shape, int side, int corner, int loop, bool endsHere, out double x, out double y)
        {
            // With Mitre, the end sits at this loop's own corner, a diagonal join. Otherwise the
            // coordinate along the side comes from loop 0 or loop 3 for every band, a square butt.
            // FavourIn gives loop 0 to the side ending at the corner and loop 3 to the side
            // starting there; FavourOut does the reverse.
            int join = shape.Join[corner];
            int across = join == Mitre ? loop : (join == FavourIn) == endsHere ? 0 : 3;
            // Corner signs: corner 0 is (-,-), 1 is (-,+), 2 is (+,+) and 3 is (+,-). Even sides
            // therefore run along y at fixed x, and odd sides along x at fixed y.
            double signX = corner >= 2 ? 1.0 : -1.0;
            double signY = corner == 1 || corner == 2 ? 1.0 : -1.0;
            bool odd = (side & 1) == 1;
            // The coordinate across the side uses loop, and the one along it uses across.
            double lx = signX * shape.Rx[odd ? across : loop];
            double ly = signY * shape.Ry[odd ? loop : across];
            ToCommon(shape, lx, ly, out x, out y);
        }

        // The line across side i at fraction t, facing along the side.
        private static void Cut(Shape shape, int i, double t, out double a, out double b, out double c)
        {
            // Takes the point at fraction t on the true ring. For a round shape the line's normal
            // is perpendicular to the radius through that point, turned to face along the side;
            // for a rectangle it is the side's direction. The line is positive ahead of the point.
            Poly ring = shape.True;
            int next = i + 1 == ring.N ? 0 : i + 1;
            double dx = ring.X[next] - ring.X[i];
            double dy = ring.Y[next] - ring.Y[i];
            double x = ring.X[i] + t * dx;
            double y = ring.Y[i] + t * dy;
            double nx, ny;
            if (shape.Round)
            {
                nx = -(y - shape.Cy);
                ny = x - shape.Cx;
                if (nx * dx + ny * dy < 0.0)
                {
                    nx = -nx;
                    ny = -ny;
                }
            }
            else
            {
                nx = dx;
                ny = dy;
            }
            double length = Math.Sqrt(nx * nx + ny * ny);
            if (length <= 0.0)
            {
                a = b = 0.0;
                c = 1.0;
                return;
            }
            a = nx / length;
            b = ny / length;
            c = -(a * x + b * y);
        }

        // How each of a rectangle's corners is joined, by whether a seam runs
        // into it along the side before or the side after.
        private static void Joins(int k)
        {
            // A corner keeps a mitre when seams come near it on both sides or on neither.
            // Otherwise BoxEnd runs the side with no seam near the corner out to loop 0 there, and
            // stops the other side at loop 3.
            Shape shape = _shapes[k];
            for (int corner = 0; corner < 4; corner++)
            {
                bool before = SeamNear(k, (corner + 3) & 3, true);
                bool after = SeamNear(k, corner, false);
                shape.Join[corner] = before == after ? Mitre : before ? FavourOut : FavourIn;
            }
        }

        /// <summary>
        /// Whether Seams' list for side contains the point _step in from its start, or from its end
        /// when atEnd, capped at half the side. Example: _step 0.5 on a side of length 4 tests
        /// fraction 0.125 or 0.875. Overwrites _seamLo and _seamHi.
        /// </summary>
        private static bool SeamNear(int k, int side, bool atEnd)
        {
            int seams = Seams(k, side);
            Poly ring = _shapes[k].True;
            int next = side + 1 == ring.N ? 0 : side + 1;
            double length = Math.Sqrt((ring.X[next] - ring.X[side]) * (ring.X[next] - ring.X[side])
                + (ring.Y[next] - ring.Y[side]) * (ring.Y[next] - ring.Y[side]));
            double fraction = length > 0.0 ? Math.Min(0.5, _step / length) : 0.5;
            double at = atEnd ? 1.0 - fraction : fraction;
            for (int s = 0; s < seams; s++)
            {
                if (_seamLo[s] <= at && at <= _seamHi[s]) { return true; }
            }
            return false;
        }

        // The merged stretches of side i, stepped inwards, that lie inside
        // any other shape's true ring.
        private static int Seams(int k, int i)
        {
            // The side's segment on the true ring, moved by _step along minus the edge's line
            // normal. It is tested against the true ring of every other shape, earlier or later.
            Poly ring = _shapes[k].True;
            int next = i + 1 == ring.N ? 0 : i + 1;
            double ox = -ring.A[i] * _step;
            double oy = -ring.B[i] * _step;
            double x0 = ring.X[i] + ox;
            double y0 = ring.Y[i] + oy;
            double x1 = ring.X[next] + ox;
            double y1 = ring.Y[next] + oy;
            double minX = Math.Min(x0, x1);
            double maxX = Math.Max(x0, x1);
            double minY = Math.Min(y0, y1);
            double maxY = Math.Max(y0, y1);

            int count = 0;
            for (int j = 0; j < _shapes.Count; j++)
            {
                if (j == k) { continue; }
                Poly other = _shapes[j].True;
                if (maxX < other.MinX || minX > other.MaxX || maxY < other.MinY || minY > other.MaxY) { continue; }
                double lo, hi;
                // A box reject comes first, then the exact stretch inside.
                if (!SegmentInside(other, x0, y0, x1, y1, out lo, out hi)) { continue; }

                if (count == _seamLo.Length)
                {
                    Array.Resize(ref _seamLo, count * 2);
                    Array.Resize(ref _seamHi, count * 2);
                }
                // Inserting by lo keeps the list sorted.
                int at = count++;
                for (; at > 0 && _seamLo[at - 1] > lo; at--)
                {
                    _seamLo[at] = _seamLo[at - 1];
                    _seamHi[at] = _seamHi[at - 1];
                }
                _seamLo[at] = lo;
                _seamHi[at] = hi;
            }
            if (count < 2) { return count; }

            // Merges overlapping stretches in place, and touching ends merge too. Example: [0.1,
            // 0.4], [0.3, 0.5], [0.7, 0.8] become [0.1, 0.5] and [0.7, 0.8], returning 2.
            int last = 0;
            for (int s = 1; s < count; s++)
            {
                if (_seamLo[s] <= _seamHi[last])
                {
                    if (_seamHi[s] > _seamHi[last]) { _seamHi[last] = _seamHi[s]; }
                }
                else
                {
                    last++;
                    _seamLo[last] = _seamLo[s];
                    _seamHi[last] = _seamHi[s];
                }
            }
            return last + 1;
        }

        // The stretch of a segment, as fractions, that lies inside a ring.
        private static bool SegmentInside(Poly poly, double x0, double y0, double x1, double y1, out double lo, out double hi)
        {
            // Fractions are clamped to [0, 1]. Returns false when the segment misses the ring.
            lo = 0.0;
            hi = 1.0;
            if (poly.Round)
            {
                double ax = x0 - poly.Cx;
                double ay = y0 - poly.Cy;
                double bx = x1 - poly.Cx;
                double by = y1 - poly.Cy;
                double u0 = (ax * poly.Cos + ay * poly.Sin) * poly.InvRx;
                double w0 = (ay * poly.Cos - ax * poly.Sin) * poly.InvRy;
                double u1 = (bx * poly.Cos + by * poly.Sin) * poly.InvRx;
                double w1 = (by * poly.Cos - bx * poly.Sin) * poly.InvRy;
                double du = u1 - u0;
                double dw = w1 - w0;
                double qa = du * du + dw * dw;
                double qb = 2.0 * (u0 * du + w0 * dw);
                double qc = u0 * u0 + w0 * w0 - 1.0;
                // A zero-length segment is simply inside the unit circle or not, with the full
                // range.
                if (qa <= 1e-18) { return qc <= 0.0; }
                double discriminant = qb * qb - 4.0 * qa * qc;
                // A tangent segment counts as missing.
                if (discriminant <= 0.0) { return false; }
                double root = Math.Sqrt(discriminant);
                lo = Math.Max(0.0, (-qb - root) / (2.0 * qa));
                hi = Math.Min(1.0, (-qb + root) / (2.0 * qa));
                return hi > lo;
            }

            // For a polygon, each edge line narrows [lo, hi]. An outside start raises lo to where
            // the segment enters, and an outside end lowers hi to where it leaves.
            for (int i = 0; i < poly.N; i++)
            {
                double d0 = poly.A[i] * x0 + poly.B[i] * y0 + poly.C[i];
                double d1 = poly.A[i] * x1 + poly.B[i] * y1 + poly.C[i];
                // Both ends outside one edge of a convex ring means the segment misses it.
                if (d0 < 0.0 && d1 < 0.0) { return false; }
                if (d0 < 0.0)
                {
                    lo = Math.Max(lo, d0 / (d0 - d1));
                }
                else if (d1 < 0.0)
                {
                    hi = Math.Min(hi, d0 / (d0 - d1));
                }
                if (hi <= lo) { return false; }
            }
            return true;
        }

        // Takes the feathers of the near shapes away from a piece and emits
        // what is left.
        private static void Cover(int k, Piece piece)
        {
            // Rings are taken in _near order. For each ring, Outside pieces pass on, Straddles
            // pieces have the ring subtracted and Inside pieces are dropped. Stops early when
            // nothing is left.
            List<Piece> current = _now;
            List<Piece> next = _next;
            current.Clear();
            current.Add(piece);
            for (int n = 0; n < _nearCount && current.Count > 0; n++)
            {
                Poly feather = _shapes[_near[n]].Feather;
                // The box reject uses the original piece's box, which contains all of its cut
                // pieces.
                if (piece.MaxX < feather.MinX || piece.MinX > feather.MaxX
                    || piece.MaxY < feather.MinY || piece.MinY > feather.MaxY)
                {
                    continue;
                }
                next.Clear();
                for (int i = 0; i < current.Count; i++)
                {
                    Piece part = current[i];
                    bool holdsCentre;
                    int kind = Classify(part, feather, out holdsCentre);
                    if (kind == Outside)
                    {
                        next.Add(part);
                    }
                    else if (kind == Straddles)
                    {
                        Subtract(part, feather, holdsCentre, next);
                    }
                }
                List<Piece> swap = current;
                current = next;
                next = swap;
            }

            Shape shape = _shapes[k];
            // Survivors are emitted. Both lists are cleared afterwards, so no piece outlives this
            // call.
            for (int i = 0; i < current.Count; i++) { Emit(shape, current[i]); }
            _now.Clear();
            _next.Clear();
        }

        /// <summary>
        /// Writes one piece into the output lists in game units.
        /// </summary>
        private static void Emit(Shape shape, Piece piece)
        {
            if (piece.Whole >= 0)
            {
                // An uncut column shares its corners with its neighbours.
                int n = shape.N;
                int loop = piece.Whole / n;
                int i = piece.Whole % n;
                int next = i + 1 == n ? 0 : i + 1;
                // Centre triangle on loop 3, all plain vertices.
                if (loop == 3)
                {
                    Triangle(Vertex(shape, 4 * n, false), Vertex(shape, 3 * n + i, false), Vertex(shape, 3 * n + next, false));
                    return;
                }
                // Wedge: the centre with the filled copies of loop 0's two corners.
                if (loop == 4)
                {
                    Triangle(Vertex(shape, 4 * n, false), Vertex(shape, i, true), Vertex(shape, next, true));
                    return;
                }
                // A whole band column: two triangles over the quad between its corners on loops
                // loop and loop+1.
                int v0 = Vertex(shape, loop * n + i, piece.Filled);
                int v1 = Vertex(shape, loop * n + next, piece.Filled);
                int v2 = Vertex(shape, (loop + 1) * n + next, piece.Filled);
                int v3 = Vertex(shape, (loop + 1) * n + i, piece.Filled);
                Triangle(v0, v1, v2);
                Triangle(v0, v2, v3);
                return;
            }

            // Any other piece gets its own vertices, fanned from its first point into Count - 2
            // triangles. A fan needs a convex piece.
            int first = _xs.Count;
            for (int i = 0; i < piece.Count; i++)
            {
                int j = piece.At + i;
                _xs.Add((float)(_x[j] * _unscale));
                _ys.Add((float)(_y[j] * _unscale));
                // Filled pieces force solid 0 and fill 1.
                _solid.Add(piece.Filled ? 0f : _s[j]);
                _fill.Add(piece.Filled ? 1f : _f[j]);
            }
            for (int i = 1; i + 1 < piece.Count; i++)
            {
                Triangle(first, first + i, first + i + 1);
            }
        }

        /// <summary>
        /// Returns the output vertex of a stored corner, adding it the first time it is asked for.
        /// Plain and filled versions are tracked apart, so a corner on a seam can appear with both
        /// weightings.
        /// </summary>
        private static int Vertex(Shape shape, int index, bool filled)
        {
            // Loop 3 and the centre, index 4*N, use loop 3's weights and are never filled.
            int loop = Math.Min(index / shape.N, 3);
            if (loop == 3) { filled = false; }
            int[] shared = filled ? shape.SharedFill : shape.Shared;
            if (shared[index] >= 0) { return shared[index]; }

            int vertex = _xs.Count;
            _xs.Add((float)(shape.LX[index] * _unscale));
            _ys.Add((float)(shape.LY[index] * _unscale));
            _solid.Add(filled ? 0f : shape.S[loop]);
            _fill.Add(filled ? 1f : shape.F[loop]);
            shared[index] = vertex;
            return vertex;
        }

        /// <summary>
        /// Appends one triangle's indices.
        /// </summary>
        private static void Triangle(int a, int b, int c)
        {
            _tris.Add(a);
            _tris.Add(b);
            _tris.Add(c);
        }

        /// <summary>
        /// Clips a polygon given as lists against the half-plane A*x+B*y+C &gt;= 0 at scale 1 and
        /// replaces the lists with the kept points. Returns true when at least three points remain.
        /// </summary>
        internal static bool ClipForTests(List<double> xs, List<double> ys, List<float> ws, double a, double b, double c)
        {
            _top = 0;
            // These overwrite the scaled tolerances; BuildAt sets them again before drawing.
            _sliver = Sliver;
            _snap = Snap;
            Piece piece = Begin();
            for (int i = 0; i < xs.Count; i++)
            {
                Push(ref piece, xs[i], ys[i], ws[i], 0f);
            }
            Piece kept = ClipHalfPlane(piece, a, b, c);
            xs.Clear();
            ys.Clear();
            ws.Clear();
            for (int i = 0; i < kept.Count; i++)
            {
                xs.Add(_x[kept.At + i]);
                ys.Add(_y[kept.At + i]);
                ws.Add(_s[kept.At + i]);
            }
            _top = 0;
            return kept.Count >= 3;
        }

        /// <summary>
        /// Runs one Cover step against a single ring built from px and py. The ring can be round,
        /// as an axis-aligned circle of the given radius at (cx, cy). Each outside piece is written
        /// to outside as a flat list: x0, y0, x1, y1 and so on.
        /// </summary>
        internal static void SubtractForTests(List<double> qx, List<double> qy, List<double> px, List<double> py,
            bool round, double cx, double cy, double radius, List<List<double>> outside)
        {
            Poly poly = new Poly();
            poly.Size(px.Count);
            for (int i = 0; i < px.Count; i++)
            {
                poly.X[i] = px[i];
                poly.Y[i] = py[i];
            }
            poly.Finish();
            poly.Round = round;
            poly.Cx = cx;
            poly.Cy = cy;
            // Circle frame with no rotation. A zero radius leaves both inverse radii at 0.
            poly.Cos = 1.0;
            poly.Sin = 0.0;
            poly.InvRx = poly.InvRy = radius > 0.0 ? 1.0 / radius : 0.0;
            poly.Inner = Math.Cos(Math.PI / poly.N);

            _top = 0;
            _sliver = Sliver;
            _snap = Snap;
            Piece piece = Begin();
            for (int i = 0; i < qx.Count; i++)
            {
                Push(ref piece, qx[i], qy[i], 0f, 0f);
            }

            // _next collects the outside pieces, as Cover's next list would.
            _next.Clear();
            bool holdsCentre;
            int kind = Classify(piece, poly, out holdsCentre);
            if (kind == Outside)
            {
                _next.Add(piece);
            }
            else if (kind == Straddles)
            {
                Subtract(piece, poly, holdsCentre, _next);
            }

            // Points are read back before _top is reset, since the pieces refer into the shared
            // buffers.
            outside.Clear();
            foreach (Piece part in _next)
            {
                var points = new List<double>();
                for (int i = 0; i < part.Count; i++)
                {
                    points.Add(_x[part.At + i]);
                    points.Add(_y[part.At + i]);
                }
                outside.Add(points);
            }
            _next.Clear();
            _top = 0;
        }
    }
}
