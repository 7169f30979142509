/*
 * Locates the four corners of a rectangular photograph inside a scanned picture and reports how
 * well its sides are supported. Find works on a copy passed through ShrinkToFit with a limit of
 * 1000. FindOn strips any constant scanner margin, and FindInside votes for near-horizontal and
 * near-vertical lines in the gradient, adds outline lines when the frame shows a plain backing,
 * and scores every combination of top, bottom, left and right. The winning corners are scaled back
 * up and each side is re-measured at full resolution by a subpixel sweep across it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveTools.Shared.Processing.Imaging;

namespace DiskScan.Disks;

public static class FaceFinder
{
   /// <summary>
   /// Size limit handed to ShrinkToFit for the working copy. The factor back to full size is taken
   /// afterwards from the width ratio.
   /// </summary>
   private const int Working = 1000;
   private const double Reach = 30, ThetaStep = 0.5;
   /// <summary>
   /// Used three ways: the number of Hough peaks taken per direction, and the least number of
   /// supporting points that Fit and RefineSide need before they accept a fit.
   /// </summary>
   private const int Candidates = 20;
   /// <summary>
   /// Fixed gradient threshold for the backing outline. Its mask is 0 or 255 before blurring, so
   /// the threshold does not depend on the picture's contrast.
   /// </summary>
   private const float OutlineStrong = 60;
   /// <summary>
   /// Most outline lines added per direction, on top of the Candidates found in the picture's own
   /// gradient.
   /// </summary>
   private const int OutlineCandidates = 6;
   /// <summary>
   /// Fraction of the frame size within which both ends of a line must lie to count as hugging an
   /// edge. At a height of 700 the band is 10.5 pixels.
   /// </summary>
   private const double Hug = 0.015;

   public static FaceFinding? Find(Raster picture, CancellationToken token = default)
   {
      // Gray input is expanded to colour because every later step indexes three bytes per pixel.
      var colour = picture.IsGray
         ? Colour(picture)
         : picture;
      var working = colour.Clone();
      working.ShrinkToFit(Working);
      token.ThrowIfCancellationRequested();

      // Corners come back in working-copy pixels, or null when no quadrilateral survived.
      var found = FindOn(working, token);
      if (found is null) return null;

      // The same factor is applied to x and y. For example, 3000 wide against 1000 wide gives a
      // scale of 3, and a corner at (100, 50) becomes (300, 150).
      double scale = (double)colour.Width / working.Width;
      var corners = found.Corners.Select(c => c * scale).ToArray();
      token.ThrowIfCancellationRequested();
      // scale lets the refinement widen its search band to cover the error of one working pixel
      // blown up to full size.
      corners = Refine(Gray(colour), colour.Width, colour.Height, corners, scale);
      // Confidence stays that of the rough finding, because refinement moves only the corners.
      return new FaceFinding(corners, found.Confidence);
   }

   private static Raster Colour(Raster picture)
   {
      var colour = picture.Clone();
      colour.ToColour();
      return colour;
   }

   /// <summary>
   /// Turns interleaved three-byte pixels into one luminance value each. The weights 5, 16 and 11
   /// sum to 32, so results stay between 0 and 255.
   /// </summary>
   private static float[] Gray(Raster picture)
   {
      var pixels = picture.Pixels;
      var gray = new float[picture.Width * picture.Height];
      for (int i = 0, p = 0; i < gray.Length; i++, p += 3)
         gray[i] = (pixels[p] * 5 + pixels[p + 1] * 16 + pixels[p + 2] * 11) / 32f;
      return gray;
   }

   public static FaceFinding? FindOn(Raster picture, CancellationToken token = default)
   {
      // Margin and Gray both read three bytes per pixel, so gray input is expanded here as in
      // Find.
      if (picture.IsGray) picture = Colour(picture);

      var (left, top, right, bottom) = Margin(picture);
      // With no margin on any side, the picture is searched as it stands and nothing is copied.
      if (left + top + right + bottom == 0) return FindInside(picture, token);

      // Scanners commonly leave a constant band around the photograph. The finding runs inside it, and the corners
      // are moved back out to where they sit in the whole picture.
      int width = picture.Width - left - right, height = picture.Height - top - bottom;
      // Each row of the inner rectangle is copied as one block of width*3 bytes, starting left
      // pixels into row y+top.
      var inner = new byte[width * height * 3];
      for (int y = 0; y < height; y++)
         Array.Copy(picture.Pixels, ((y + top) * picture.Width + left) * 3, inner, y * width * 3, width * 3);

      var found = FindInside(new Raster(width, height, 3, inner, 0, 0), token);
      // Corners found in the cropped picture are shifted by the left and top crop so they land in
      // the original picture's coordinates.
      return found is null
         ? null
         : found with {Corners = [.. found.Corners.Select(c => new Point2(c.X + left, c.Y + top))]};
   }

   // Rows and columns that are constant, starting from each edge. Reported as the number of pixels cropped.
   private static (int Left, int Top, int Right, int Bottom) Margin(Raster picture)
   {
      // A flat run of n lines crops n+1 pixels, taking the line where the band gives way with it.
      // A run of zero crops nothing, so five flat top rows crop six and none crop none.
      static int Past(int n) => n == 0 ? 0 : n + 1;
      var width = picture.Width;
      var height = picture.Height;
      var pixels = picture.Pixels;

      // "Constant" allows a little slack rather than demanding equality.
      bool Flat(int x0, int y0, int dx, int dy, int count)
      {
         // Every pixel on the run is compared with its first pixel, per channel, with a tolerance
         // of 2. A band that slowly drifts therefore fails once it is more than 2 from its start.
         int a = (y0 * width + x0) * 3;
         for (int k = 0; k < count; k++)
         {
            int b = ((y0 + k * dy) * width + x0 + k * dx) * 3;
            for (int c = 0; c < 3; c++)
               if (Math.Abs(pixels[b + c] - pixels[a + c]) > 2) return false;
         }
         return true;
      }

      // Each edge stops after a quarter of the picture. Top and bottom are measured first across
      // full rows, then left and right test only the rows between them, so the already-found bands
      // do not enter the column test.
      int top = 0, bottom = 0, left = 0, right = 0;
      while (top < height / 4 && Flat(0, top, 1, 0, width)) top++;
      while (bottom < height / 4 && Flat(0, height - 1 - bottom, 1, 0, width)) bottom++;
      while (left < width / 4 && Flat(left, top, 0, 1, height - top - bottom)) left++;
      while (right < width / 4 && Flat(width - 1 - right, top, 0, 1, height - top - bottom)) right++;
      return (Past(left), Past(top), Past(right), Past(bottom));
   }

   private static FaceFinding? FindInside(Raster picture, CancellationToken token)
   {
      int width = picture.Width, height = picture.Height;
      // The gray and colour copies are both blurred with sigma 1.5 before gradients and colour
      // comparisons are taken.
      float[] g = Blur(Gray(picture), width, height, 1.5);
      var colour = BlurColour(picture, 1.5);
      var (magnitude, angle) = Gradient(g, width, height);

      // The sorted copy gives percentiles of gradient strength: strong at 85 per cent and likely
      // at 60 per cent. Each is at least 1, so a flat picture does not get a zero threshold.
      float[] sorted = magnitude.ToArray();
      Array.Sort(sorted);
      float strong = Math.Max(1, sorted[(int)(sorted.Length * 0.85)]);
      float likely = Math.Max(1, sorted[(int)(sorted.Length * 0.60)]);
      // Edge points are kept down to 0.6 of strong, which is fainter than Lines needs for voting,
      // so Fit can use weaker evidence along a line.
      var edges = EdgePoints(magnitude, angle, width, height, strong * 0.6f);
      token.ThrowIfCancellationRequested();
      // Line is in normal form x cos(theta) + y sin(theta) = rho. Horizontal sides therefore have
      // theta near pi/2 and vertical sides theta near 0.
      var across = Lines(edges, strong, Math.PI / 2, width, height, Candidates);
      var down = Lines(edges, strong, 0, width, height, Candidates);

      // Where the frame shows a plain backing, the outline of whatever differs from it adds candidates of its own.
      var ground = Ground.Of(colour, width, height);
      if (ground is not null)
      {
         // An outline line is added only when no existing candidate lies within six pixels of it
         // at both ends of the picture.
         var (outline, direction) = ground.Outline(colour, width, height);
         var strongOutlines = EdgePoints(outline, direction, width, height, OutlineStrong);
         // ToList materialises the filtered lines before AddRange. The Where clause reads across,
         // and enumerating it while adding to across would fail.
         across.AddRange(Lines(strongOutlines, OutlineStrong, Math.PI / 2, width, height, OutlineCandidates)
            .Where(o => !across.Any(a => Near(a.Line, o.Line, true, width, height))).ToList());
         down.AddRange(Lines(strongOutlines, OutlineStrong, 0, width, height, OutlineCandidates)
            .Where(o => !down.Any(a => Near(a.Line, o.Line, false, width, height))).ToList());

         // A line running along the edge of the frame is marked as a border.
         for (int i = 0; i < across.Count; i++)
            if (Hugs(YAt(across[i].Line, 0), YAt(across[i].Line, width - 1), height))
               across[i] = across[i] with {Border = true};
         for (int i = 0; i < down.Count; i++)
            if (Hugs(XAt(down[i].Line, 0), XAt(down[i].Line, height - 1), width))
               down[i] = down[i] with {Border = true};
      }

      // The edges of the frame themselves are always candidates.
      across.Add(new(new(Math.PI / 2, 0), true));
      across.Add(new(new(Math.PI / 2, height - 1), true));
      // theta 0 gives the vertical lines x = rho, so these are the left and right frame edges.
      down.Add(new(new(0, 0), true));
      down.Add(new(new(0, width - 1), true));

      // present is the 60th-percentile gradient. step is the colour difference Coverage demands
      // across a side: 14 without a backing and 8 with one.
      var context = new Sides(magnitude, angle, colour, width, height, likely, ground is null ? 14 : 8);
      var bests = new (FaceFinding? Found, double Score)[across.Count];
      // Each i pairs only with later j, so every unordered pair of across lines and every pair of
      // down lines is tried once, giving work of order across² × down². Each task writes only
      // bests[i], so the tasks share no mutable state.
      Parallel.For(0, across.Count, new ParallelOptions {CancellationToken = token}, i =>
      {
         FaceFinding? best = null;
         double bestScore = double.MinValue;
         for (int j = i + 1; j < across.Count; j++)
         {
            // toY(x) = (rho - x cos) / sin, so the top of the picture is where its y is least.
            var (top, bottom) = Upper(across[i], across[j], width);
            for (int l = 0; l < down.Count; l++)
            for (int r = l + 1; r < down.Count; r++)
            {
               var (leftEdge, rightEdge) = Lefter(down[l], down[r], height);
               var quad = Quad(top, bottom, leftEdge, rightEdge, width, height);
               if (quad is null) continue;

               // Area as a fraction of the frame, so it lies between 0 and about 1.
               double area = Area(quad) / ((double)width * height);
               double square = 1;
               bool[] onBorder = [top.Border, rightEdge.Border, bottom.Border, leftEdge.Border];
               for (int s = 0; s < 4; s++)
               {
                  var a = quad[s]; var b = quad[(s + 1) % 4];
                  // With a backing, sides that are border candidates or that lie on the frame are
                  // judged by how much non-backing lies just inside them. Without a backing, a
                  // side on the frame gets a neutral 0.5. All other sides are judged by Coverage.
                  double fraction = ground is not null && (onBorder[s] || OnBorder(a, b, width, height))
                     ? ground.Against(colour, width, height, a, b)
                     : OnBorder(a, b, width, height) ? 0.5 : context.Coverage(a, b);
                  // The floor of 0.01 keeps one unseen side from zeroing the product.
                  square *= Math.Max(0.01, fraction);
               }
               // The fourth root makes square the geometric mean of the four side fractions. For
               // example, 0.9, 0.9, 0.8 and 0.5 give about 0.75.
               square = Math.Pow(square, 0.25);

               // The eighth power makes side support outweigh size. A square of 0.9 against 0.8
               // scores about 2.6 times higher, while an area of 0.5 against 0.8 costs only a
               // factor of about 0.79.
               double score = Math.Pow(square, 8) * Math.Sqrt(area);
               // With a backing, corners that are off square are penalised. Eight degrees off
               // multiplies the score by e^-1 (about 0.37), and sixteen degrees by e^-4 (about
               // 0.02).
               if (ground is not null) score *= Math.Exp(-Math.Pow(OffSquare(quad) / 8, 2));
               if (score > bestScore)
               {
                  bestScore = score;
                  // The confidence stored is square, not the score.
                  best = new(quad, square);
               }
            }
         }
         bests[i] = (best, bestScore);
      });
      FaceFinding? solved = null;
      double solvedScore = double.MinValue;
      // Because only a strictly greater score replaces the leader, the lowest i wins among equal
      // scores, so the result does not depend on thread timing.
      foreach (var (found, score) in bests)
         if (found is not null && score > solvedScore) { solvedScore = score; solved = found; }
      return solved;
   }

   // Both ends of a line within the band along the same edge of the frame.
   private static bool Hugs(double a, double b, int size)
   {
      double band = Hug * size;
      // && binds tighter than ||, so this means both ends near the low edge or both ends near the
      // high edge.
      return a < band && b < band || a > size - 1 - band && b > size - 1 - band;
   }

   // How far the corners sit from square: the largest turn away from a right angle at any corner, in degrees.
   private static double OffSquare(Point2[] c)
   {
      double worst = 0;
      for (int i = 0; i < 4; i++)
      {
         // here and there are the two sides leaving corner i, towards the next corner and the
         // previous corner.
         var here = c[(i + 1) % 4] - c[i];
         var there = c[(i + 3) % 4] - c[i];
         // Rounding can push the cosine just past ±1, where Acos would return NaN, so it is
         // clamped.
         double cosine = (here.X * there.X + here.Y * there.Y)
            / (Math.Sqrt(here.X * here.X + here.Y * here.Y) * Math.Sqrt(there.X * there.X + there.Y * there.Y));
         // A rectangle gives 0, and a corner of 80 or 100 degrees gives 10.
         worst = Math.Max(worst, Math.Abs(90 - Math.Acos(Math.Clamp(cosine, -1, 1)) * 180 / Math.PI));
      }
      return worst;
   }

   // Two lines within six pixels of each other at both ends of the picture.
   private static bool Near(Line a, Line b, bool across, int width, int height) => across
      ? Math.Abs(YAt(a, 0) - YAt(b, 0)) <= 6 && Math.Abs(YAt(a, width - 1) - YAt(b, width - 1)) <= 6
      : Math.Abs(XAt(a, 0) - XAt(b, 0)) <= 6 && Math.Abs(XAt(a, height - 1) - XAt(b, height - 1)) <= 6;

   // ---- Finding the lines
   private readonly record struct Edge(int X, int Y, float Angle, float Magnitude);

   private static List<Edge> EdgePoints(float[] magnitude, float[] angle, int width, int height, float least)
   {
      var points = new List<Edge>();
      // A two-pixel border is skipped, since there the blur and Sobel read clamped, repeated edge
      // pixels.
      for (int y = 2; y < height - 2; y++)
         for (int x = 2; x < width - 2; x++)
         {
            int i = y * width + x;
            if (magnitude[i] > least) points.Add(new(x, y, angle[i], magnitude[i]));
         }
      return points;
   }

   // The lines the picture's edges sit along, strongest first. baseTheta is the direction a side is expected to run
   // in, and up to 30 degrees either way of it is searched.
   private static List<Candidate> Lines(List<Edge> edges, float strong, double baseTheta, int width, int height, int count)
   {
      // Hough transform over 121 angle bins, 0.5 degrees apart, spanning baseTheta ±30 degrees,
      // with rho bins one pixel wide.
      const double Span = 30, Step = 0.5;
      int bins = (int)Math.Round(Span * 2 / Step) + 1;
      // rhoOffset is one more than the diagonal length. It offsets rho so that negative distances
      // land at non-negative indices.
      int rhoOffset = (int)Math.Ceiling(Math.Sqrt((double)width * width + (double)height * height)) + 1;
      // The rho axis covers -rhoOffset to +rhoOffset.
      var votes = new float[bins, 2 * rhoOffset + 1];
      var cosines = new double[bins];
      var sines = new double[bins];
      for (int i = 0; i < bins; i++)
      {
         double t = baseTheta + (-Span + i * Step) * Math.PI / 180;
         // cosines[] holds the cosine and sines[] holds the sine of each bin's angle.
         cosines[i] = Math.Cos(t);
         sines[i] = Math.Sin(t);
      }
      foreach (var (x, y, angle, magnitude) in edges)
      {
         // Only points above strong vote. The weaker points from EdgePoints still count in Fit.
         if (magnitude <= strong) continue;
         // The gradient angle is the edge's normal. Wrap folds the difference to within 90
         // degrees, ignoring whether brightness rises or falls across the edge, and points more
         // than 36 degrees off are dropped.
         double aim = Wrap(angle - baseTheta) * 180 / Math.PI;
         if (Math.Abs(aim) > Span + 6) continue;

         // The weight is capped at 4, so a few very high-contrast pixels cannot outvote a long,
         // faint edge.
         float weight = Math.Min(magnitude / strong, 4);
         // Each point votes in every bin within 6 degrees of its own gradient angle. For example,
         // aim 0 votes in bins 48 to 72, while aim 33 votes only in bins 114 to 120 because the
         // range is clipped.
         int from = Math.Max(0, (int)Math.Ceiling((aim - 6 + Span) / Step));
         int to = Math.Min(bins - 1, (int)Math.Floor((aim + 6 + Span) / Step));
         for (int i = from; i <= to; i++)
         {
            int rho = (int)Math.Round(x * cosines[i] + y * sines[i]) + rhoOffset;
            votes[i, rho] += weight;
         }
      }

      // Peaks are taken greedily. After each largest remaining vote, a window of ±6 bins (±3
      // degrees) and ±8 rho around it is zeroed, so the same line does not return as a new peak.
      // The loop stops early once no vote is left.
      var lines = new List<Line>();
      for (int found = 0; found < count; found++)
      {
         float most = 0;
         int bt = -1, br = -1;
         for (int i = 0; i < bins; i++)
            for (int r = 0; r < votes.GetLength(1); r++)
               if (votes[i, r] > most) { most = votes[i, r]; (bt, br) = (i, r); }
         if (bt < 0) break;

         lines.Add(new(baseTheta + (-Span + bt * Step) * Math.PI / 180, br - rhoOffset));
         for (int r = Math.Max(0, bt - 6); r <= Math.Min(bins - 1, bt + 6); r++)
            for (int q = Math.Max(0, br - 8); q <= Math.Min(votes.GetLength(1) - 1, br + 8); q++)
               votes[r, q] = 0;
      }

      // Each line is fitted to its evidence, and lines that end up the same are kept once.
      var fits = new Line[lines.Count];
      // Fit draws on all edge points, not only the ones that voted.
      Parallel.For(0, lines.Count, n => fits[n] = Fit(lines[n], edges));
      var unique = new List<Candidate>();
      // Two fits are duplicates when they are near parallel (sine under 0.01, about 0.57 degrees)
      // and their rho agrees within 3. The cosine factor flips rho's sign when the thetas differ
      // by about pi, since (theta+pi, -rho) is the same line. The first fit wins, which keeps the
      // strongest-first order.
      foreach (var fit in fits)
         if (!unique.Any(f => Math.Abs(Math.Sin(f.Line.Theta - fit.Theta)) < 0.01 &&
                              Math.Abs(f.Line.Rho - fit.Rho * Math.Cos(f.Line.Theta - fit.Theta)) < 3))
            unique.Add(new(fit, false));
      return unique;
   }

   // Refits a line to the edge points near it and running along it, narrowing the band on each pass.
   private static Line Fit(Line line, List<Edge> edges)
   {
      // Each pass reselects points within the band around the previous pass's line.
      foreach (double band in new[] {6.0, 3.0, 2.0})
      {
         double mass = 0, ex = 0, ey = 0;
         var near = new List<(double X, double Y, double Weight)>();
         const double WithinAngle = 12 * Math.PI / 180;
         double cosine = Math.Cos(line.Theta), sine = Math.Sin(line.Theta);
         foreach (var (x, y, angle, magnitude) in edges)
         {
            if (Math.Abs(x * cosine + y * sine - line.Rho) >= band) continue;
            if (Math.Abs(Wrap(angle - line.Theta)) >= WithinAngle) continue;
            near.Add((x, y, magnitude));
            mass += magnitude;
            ex += x * magnitude;
            ey += y * magnitude;
         }
         // With fewer than Candidates points, refinement stops and keeps the last line, which on
         // the first pass is the unfitted Hough line.
         if (near.Count < Candidates) break;

         double cx = ex / mass, cy = ey / mass;
         double sxx = 0, syy = 0, sxy = 0;
         foreach (var (x, y, w) in near)
         {
            sxx += w * (x - cx) * (x - cx);
            syy += w * (y - cy) * (y - cy);
            sxy += w * (x - cx) * (y - cy);
         }
         // Weighted total least squares. Half of atan2(2sxy, sxx-syy) is the direction of greatest
         // spread, and adding pi/2 turns it into the normal; points along y = x give 45 + 90 = 135
         // degrees.
         double theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy) + Math.PI / 2;
         // Of the two opposite normals, the one within 90 degrees of the previous theta is kept,
         // so the line does not flip between its rho and -rho forms.
         if (Math.Cos(theta - line.Theta) < 0) theta += Math.PI;
         // Brings theta back into (-pi, pi].
         theta = Math.Atan2(Math.Sin(theta), Math.Cos(theta));
         // rho is taken through the weighted centroid.
         line = new(theta, cx * Math.Cos(theta) + cy * Math.Sin(theta));
      }
      return line;
   }

   /// <summary>
   /// Folds an angle difference into (-pi/2, pi/2], so directions pi apart count as the same. For
   /// example, 3pi/4 becomes -pi/4, and -pi/2 becomes pi/2.
   /// </summary>
   private static double Wrap(double a)
   {
      a %= Math.PI;
      if (a > Math.PI / 2) a -= Math.PI;
      if (a <= -Math.PI / 2) a += Math.PI;
      return a;
   }

   /// <summary>
   /// Border marks a line on or hugging the frame edge. In scoring, a side with this flag is judged
   /// against the backing instead of by Coverage.
   /// </summary>
   private readonly record struct Candidate(Line Line, bool Border);

   /// <summary>
   /// Orders two roughly horizontal lines by their y at mid-width. The smaller y is the top,
   /// because y grows downward.
   /// </summary>
   private static (Candidate Top, Candidate Bottom) Upper(Candidate a, Candidate b, int width)
      => YAt(a.Line, width / 2.0) <= YAt(b.Line, width / 2.0) ? (a, b) : (b, a);

   private static (Candidate Left, Candidate Right) Lefter(Candidate a, Candidate b, int height)
      => XAt(a.Line, height / 2.0) <= XAt(b.Line, height / 2.0) ? (a, b) : (b, a);

   /// <summary>
   /// Solves the line equation for y. The result grows without bound as sin(theta) nears 0, and the
   /// shown callers pass it only across lines.
   /// </summary>
   private static double YAt(Line l, double x) => (l.Rho - x * Math.Cos(l.Theta)) / Math.Sin(l.Theta);

   private static double XAt(Line l, double y) => (l.Rho - y * Math.Sin(l.Theta)) / Math.Cos(l.Theta);

   // ---- Reading the sides off the picture

   // The corners where the four lines cross, if they all do, lie near the frame and leave a picture of some size.
   private static Point2[]? Quad(Candidate top, Candidate bottom, Candidate left, Candidate right, int width, int height)
   {
      // If Line.Cross gives no point for any of the four pairs, there is no quadrilateral.
      if (Line.Cross(top.Line, left.Line) is not {} a1 || Line.Cross(top.Line, right.Line) is not {} a2 ||
          Line.Cross(bottom.Line, right.Line) is not {} a3 || Line.Cross(bottom.Line, left.Line) is not {} a4)
         return null;
      // The corners run top-left, top-right, bottom-right, bottom-left. Side s therefore runs from
      // corner s to corner s+1, matching the top, right, bottom, left order of onBorder.
      var corners = new[] {a1, a2, a3, a4};
      foreach (var c in corners)
      {
         const double M = 0.02;
         // Corners may lie up to 2% outside the frame; a frame 1000 wide allows x from -20 to
         // 1020.
         if (c.X < -M * width || c.X > (1 + M) * width || c.Y < -M * height || c.Y > (1 + M) * height) return null;
      }

      // The shorter side of each opposite pair must reach 5% of the frame, which is 50 pixels on a
      // frame 1000 wide.
      double widthOf = Math.Min(Point2.Distance(a1, a2), Point2.Distance(a4, a3));
      double heightOf = Math.Min(Point2.Distance(a1, a4), Point2.Distance(a2, a3));
      return widthOf < 0.05 * width || heightOf < 0.05 * height ? null : corners;
   }

   private static double Area(Point2[] c)
   {
      // Half the cross product of the diagonals, which is the area of a convex quadrilateral.
      var d1 = c[2] - c[0];
      var d2 = c[3] - c[1];
      return 0.5 * Math.Abs(d1.X * d2.Y - d1.Y * d2.X);
   }

   // A side lying along an edge of the frame, within two pixels at both ends.
   private static bool OnBorder(Point2 p, Point2 q, int width, int height) =>
      Math.Abs(p.X) < 2 && Math.Abs(q.X) < 2 || Math.Abs(p.X - (width - 1)) < 2 && Math.Abs(q.X - (width - 1)) < 2 ||
      Math.Abs(p.Y) < 2 && Math.Abs(q.Y) < 2 || Math.Abs(p.Y - (height - 1)) < 2 && Math.Abs(q.Y - (height - 1)) < 2;

   // Each side reread at full resolution. A corner that moves too far from the rough one keeps the rough corners.
   private static Point2[] Refine(float[] gray, int width, int height, Point2[] corners, double scale)
   {
      // The band is at least 4 pixels, and otherwise three working pixels at full size; a scale of
      // 3 gives 9.
      double band = Math.Max(4, 3 * scale);

      var lines = new Line[4];
      Parallel.For(0, 4, s =>
      {
         var a = corners[s]; var b = corners[(s + 1) % 4];
         // A side that cannot be re-measured keeps the straight line through its rough corners.
         lines[s] = RefineSide(gray, width, height, a, b, band) ?? Through(a, b);
      });

      var refined = new Point2[4];
      for (int i = 0; i < 4; i++)
         // Side i runs between corners i and i+1, so corner i is where sides i-1 and i cross.
         refined[i] = Line.Cross(lines[(i + 3) % 4], lines[i]) is {} c ? c : corners[i];

      const double FarthestPull = 3.0;
      // One corner moving more than three bands rejects all four refined corners, not just that
      // one. With a band of 9, the limit is 27 pixels.
      for (int i = 0; i < 4; i++)
         if (Point2.Distance(refined[i], corners[i]) > FarthestPull * band) return corners;
      return refined;
   }

   private static Line Through(Point2 p, Point2 q)
   {
      // atan2(dx, -dy) picks the normal (-dy, dx) of the direction from p to q. For example, p (0,
      // 0) and q (10, 0) give theta pi/2 and rho 0, which is the line y = 0.
      double theta = Math.Atan2(q.X - p.X, -(q.Y - p.Y));
      return new(theta, p.X * Math.Cos(theta) + p.Y * Math.Sin(theta));
   }

   // The sweep across a side at points along it, followed by a fit to the steps it found.
   private static Line? RefineSide(float[] gray, int width, int height, Point2 p, Point2 q, double band)
   {
      double length = Point2.Distance(p, q);
      // Sides shorter than 10 pixels are left to the fallback line.
      if (length < 10) return null;
      var along = (q - p) * (1 / length);
      // along turned a quarter turn, so normal is a unit vector too.
      var normal = new Point2(along.Y, -along.X);

      // The step in brightness across the side at offset t along the normal, averaged over three taps along it.
      double Response(Point2 at, double t)
      {
         // Samples one pixel either side of the point lying t along the normal, and averages over
         // three points one pixel apart along the side. The value is absolute, so light-to-dark
         // and dark-to-light steps count alike.
         double sum = 0;
         for (int k = -1; k <= 1; k++)
         {
            var centre = at + normal * t + along * k;
            sum += Sample(gray, width, height, centre + normal)
                  - Sample(gray, width, height, centre - normal);
         }
         return Math.Abs(sum / 3);
      }

      const int Samples = 1500;
      // One sample per two pixels of side, up to 1500. Sides of 10 to 3000 pixels give 5 to 1500
      // samples.
      int count = (int)Math.Min(Samples, length / 2);
      var positions = new List<Point2>();
      for (int s = 0; s < count; s++)
      {
         // Samples run from 8% to 92% of the side, staying clear of the corners.
         double t = 0.08 + 0.84 * s / Math.Max(1, count - 1);
         var at = p + (q - p) * t;

         int perpendicular = (int)Math.Ceiling(band);
         double peakResponse = 0;
         double peakOffset = double.NaN;
         // Exact subpixel peak: fit a parabola through the peak and its neighbours rather than rounding to
         // the nearest integer.
         double below2 = Response(at, -perpendicular - 1);
         // below2 and below seed the window at offsets d-1 and d. Each step reads only above, at
         // d+1, so each offset's Response is computed once.
         double below = Response(at, -perpendicular);
         for (int d = -perpendicular; d <= perpendicular; d++)
         {
            double above = Response(at, d + 1);
            // A local maximum stronger than every earlier one becomes the peak; among equal peaks,
            // the first is kept.
            if (below > peakResponse && below >= below2 && below >= above)
            {
               peakResponse = below;
               var denominator = below2 - 2 * below + above;
               // Vertex of the parabola through the values at d-1, d and d+1. For example, 4, 10
               // and 8 give d + 0.5·(4-8)/(4-20+8) = d + 0.25. A flat top, with a denominator near
               // zero, keeps d itself.
               peakOffset = d + (Math.Abs(denominator) > 1e-9 ? 0.5 * (below2 - above) / denominator : 0);
            }
            below2 = below;
            below = above;
         }

         const double StepHeight = 8;
         // A step under 8 gray levels counts as no edge at this point.
         if (peakResponse >= StepHeight && !double.IsNaN(peakOffset))
            positions.Add(at + normal * peakOffset);
      }
      // With fewer than Candidates steps there is no line, and Refine uses the straight line
      // through the rough corners instead.
      if (positions.Count < Candidates) return null;

      var line = FitPoints(positions);
      // Refitted to the positions within two pixels of the fit.
      for (int pass = 0; pass < 3; pass++)
      {
         var kept = positions.Where(pt => Math.Abs(line.Distance(pt.X, pt.Y)) < 2).ToList();
         // A pass that would keep fewer than Candidates points leaves the previous line in place.
         if (kept.Count < Candidates) break;
         line = FitPoints(kept);
      }
      return line;
   }

   private static Line FitPoints(List<Point2> points)
   {
      // Unweighted total least squares, using the same formula as Fit. Theta here is not turned
      // towards any earlier line, so either normal direction can come out.
      double ex = points.Average(pt => pt.X), ey = points.Average(pt => pt.Y);
      double sxx = 0, syy = 0, sxy = 0;
      foreach (var pt in points)
      {
         sxx += (pt.X - ex) * (pt.X - ex);
         syy += (pt.Y - ey) * (pt.Y - ey);
         sxy += (pt.X - ex) * (pt.Y - ey);
      }

      // The direction along which the points vary most, and the line it lies along.
      double theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy) + Math.PI / 2;
      return new(theta, ex * Math.Cos(theta) + ey * Math.Sin(theta));
   }

   private static double Sample(float[] gray, int width, int height, Point2 at)
   {
      // Clamping to width-1.001 keeps x0+1 and y0+1 inside the image, so the four taps never leave
      // the array. Points outside the image read the nearest edge.
      double x = Math.Clamp(at.X, 0, width - 1.001), y = Math.Clamp(at.Y, 0, height - 1.001);
      int x0 = (int)x, y0 = (int)y;
      double fx = x - x0, fy = y - y0;
      int i = y0 * width + x0;
      // Bilinear weights. For example, x 3.25 and y 7.5 weight (3,7) by 0.375, (4,7) by 0.125,
      // (3,8) by 0.375 and (4,8) by 0.125.
      return gray[i] * (1 - fx) * (1 - fy) + gray[i + 1] * fx * (1 - fy) + gray[i + width] * (1 - fx) * fy +
             gray[i + width + 1] * fx * fy;
   }

   // A separable Gaussian.
   private static float[] Blur(float[] source, int width, int height, double sigma)
   {
      // The kernel reaches out to 3 sigma, so sigma 1.5 gives a radius of 5 and 11 taps.
      int kSigma = (int)Math.Ceiling(3 * sigma);
      float[] kernel = new float[2 * kSigma + 1];
      float totals = 0;
      for (int i = -kSigma; i <= kSigma; i++)
         totals += kernel[i + kSigma] = (float)Math.Exp(-i * i / (2 * sigma * sigma));
      // Normalised so the weights sum to 1 and flat regions keep their value.
      for (int i = 0; i < kernel.Length; i++)
         kernel[i] /= totals;

      float[] across = new float[source.Length], result = new float[source.Length];
      // The horizontal pass writes across and the vertical pass reads it. The second Parallel.For
      // starts only after the first returns, so every row of across is complete. Clamped indices
      // repeat the edge pixel.
      Parallel.For(0, height, y =>
      {
         for (int x = 0; x < width; x++)
         {
            float sum = 0;
            for (int i = -kSigma; i <= kSigma; i++)
               sum += kernel[i + kSigma] * source[y * width + Math.Clamp(x + i, 0, width - 1)];
            across[y * width + x] = sum;
         }
      });
      Parallel.For(0, height, y =>
      {
         for (int x = 0; x < width; x++)
         {
            float sum = 0;
            for (int i = -kSigma; i <= kSigma; i++)
               sum += kernel[i + kSigma] * across[Math.Clamp(y + i, 0, height - 1) * width + x];
            result[y * width + x] = sum;
         }
      });
      return result;
   }

   // Full-colour blur, one channel at a time.
   private static float[] BlurColour(Raster picture, double sigma)
   {
      int width = picture.Width, height = picture.Height;
      var colour = new float[width * height * 3];
      // Each channel blurs its own plane and writes only its own interleaved slots, so the three
      // tasks do not overlap.
      Parallel.For(0, 3, c =>
      {
         float[] plane = new float[width * height];
         for (int i = 0; i < plane.Length; i++) plane[i] = picture.Pixels[i * 3 + c];
         plane = Blur(plane, width, height, sigma);
         for (int i = 0; i < plane.Length; i++) colour[i * 3 + c] = plane[i];
      });
      return colour;
   }

   // Sobel 3x3.
   private static (float[] Magnitude, float[] Angle) Gradient(float[] g, int width, int height)
   {
      var magnitude = new float[g.Length];
      var angle = new float[g.Length];
      Parallel.For(0, height, y =>
      {
         // Edge rows and columns reuse their nearest neighbour, so border pixels get a gradient
         // without reading outside the image.
         int up = Math.Max(0, y - 1) * width, row = y * width, down = Math.Min(height - 1, y + 1) * width;
         for (int x = 0; x < width; x++)
         {
            int left = Math.Max(0, x - 1), right = Math.Min(width - 1, x + 1);
            // gx is positive where brightness rises to the right, and gy is positive where it
            // rises downward.
            float gx = g[up + right] + 2 * g[row + right] + g[down + right] - g[up + left] - 2 * g[row + left] - g[down + left];
            float gy = g[down + left] + 2 * g[down + x] + g[down + right] - g[up + left] - 2 * g[up + x] - g[up + right];
            magnitude[row + x] = MathF.Sqrt(gx * gx + gy * gy);
            // The angle lies in (-pi, pi] and points up the gradient, across the edge; Wrap later
            // ignores its sign.
            angle[row + x] = MathF.Atan2(gy, gx);
         }
      });
      return (magnitude, angle);
   }

   // The plain backing seen around the edge of the frame, if there is one: its colour, and how far from it a pixel
   // may be while still counting as backing.
   private sealed class Ground
   {
      private readonly float[] colour;
      /// <summary>
      /// The largest per-channel distance from the backing colour that still counts as backing.
      /// </summary>
      private readonly float reach;

      public Ground(float[] colour, float reach)
      {
         this.colour = colour;
         this.reach = reach;
      }

      public static Ground? Of(float[] picture, int width, int height)
      {
         // The ring is 3% of the shorter side wide, and at least 3 pixels; 1000 by 700 gives 21.
         int ring = (int)Math.Max(3, 0.03 * Math.Min(width, height));
         bool InRing(int x, int y) => x < ring || y < ring || x >= width - ring || y >= height - ring;

         var border = new List<int>();
         for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
               if (InRing(x, y)) border.Add(y * width + x);

         var median = new float[3];
         var values = new float[border.Count];
         // Per-channel median over the ring, so a photograph reaching into part of the ring does
         // not shift it.
         for (int c = 0; c < 3; c++)
         {
            for (int k = 0; k < values.Length; k++) values[k] = picture[border[k] * 3 + c];
            Array.Sort(values);
            median[c] = values[values.Length / 2];
         }

         // A Ground with reach 0, used only to measure distances from the median.
         var plain = new Ground(median, 0);
         var distances = new float[border.Count];
         for (int i = 0; i < distances.Length; i++) distances[i] = plain.Distance(picture, border[i]);
         Array.Sort(distances);
         float quarter = distances[distances.Length / 4];
         // The 25th-percentile distance sets reach: a quarter of 2 gives 11, and a quarter of 0
         // gives 8.
         float reach = Math.Max(8, 4 * quarter + 3);
         // The backing is refused when even the closest quarter of ring pixels differs by more
         // than 3, or when under half the ring lies within reach. An accepted reach is therefore
         // between 8 and 15.
         if (quarter > 3 || distances.Count(d => d <= reach) < 0.5 * distances.Length) return null;
         return new Ground(median, reach);
      }

      private float Distance(float[] picture, int i)
      {
         // The largest single-channel difference from the backing colour.
         float most = 0;
         for (int c = 0; c < 3; c++)
            most = Math.Max(most, Math.Abs(picture[i * 3 + c] - colour[c]));
         return most;
      }

      public (float[] Magnitude, float[] Angle) Outline(float[] picture, int width, int height)
      {
         // The mask is 255 off the backing and 0 on it. It is blurred and passed through Gradient,
         // so the edge of whatever lies on the backing yields gradients like any other edge.
         var mask = new float[width * height];
         for (int i = 0; i < mask.Length; i++)
            mask[i] = Distance(picture, i) > reach ? 255 : 0;
         return Gradient(Blur(mask, width, height, 1.5), width, height);
      }

      // The share of points just inside a side, towards the middle of the picture, that are not backing.
      public double Against(float[] picture, int width, int height, Point2 p, Point2 q)
      {
         var middle = new Point2(width / 2.0, height / 2.0);
         int count = 0;
         // Eighty points from 6% to 94% of the side. Each is stepped 3 pixels towards the centre
         // of the frame, then rounded and clamped.
         for (int s = 0; s < 80; s++)
         {
            var at = p + (q - p) * (0.06 + 0.88 * s / 79.0);
            var inward = middle - at;
            double length = Math.Sqrt(inward.X * inward.X + inward.Y * inward.Y);
            int x = (int)Math.Round(Math.Clamp(at.X + inward.X / length * 3, 0, width - 1));
            int y = (int)Math.Round(Math.Clamp(at.Y + inward.Y / length * 3, 0, height - 1));
            if (Distance(picture, y * width + x) > reach) count++;
         }
         // For example, 60 points off the backing give 0.75.
         return count / 80.0;
      }
   }

   // How much of a side is seen as an edge running its way, with different colours on either side of it.
   private sealed class Sides
   {
      private readonly float[] magnitude;
      private readonly float[] angle;
      private readonly float[] colour;
      private readonly int width;
      private readonly int height;
      /// <summary>
      /// present is the gradient an edge pixel must exceed, and step is the colour difference
      /// required across the side.
      /// </summary>
      private readonly float present;
      private readonly float step;
      private const int Samples = 80;

      public Sides(float[] magnitude, float[] angle, float[] colour, int width, int height, float present, float step)
      {
         this.magnitude = magnitude;
         this.angle = angle;
         this.colour = colour;
         this.width = width;
         this.height = height;
         this.present = present;
         this.step = step;
      }

      public double Coverage(Point2 p, Point2 q)
      {
         // The side's normal, found the same way as in Through.
         double theta = Math.Atan2(q.X - p.X, -(q.Y - p.Y));
         double cosine = Math.Cos(theta), sine = Math.Sin(theta);
         const double WithinAngle = 15 * Math.PI / 180;
         int count = 0;
         for (int s = 0; s < Samples; s++)
         {
            double t = 0.06 + 0.88 * s / 79.0;
            double x = p.X + (q.X - p.X) * t;
            double y = p.Y + (q.Y - p.Y) * t;
            bool seen = false;
            // Searches ±3 pixels along the normal for an edge pixel whose gradient lies within 15
            // degrees of the side's normal, of either sign.
            for (int k = -3; k <= 3 && !seen; k++)
            {
               int px = (int)Math.Round(x + k * cosine);
               int py = (int)Math.Round(y + k * sine);
               if (px >= 0 && py >= 0 && px < width && py < height)
               {
                  int i = py * width + px;
                  if (magnitude[i] > present && Math.Abs(Wrap(angle[i] - theta)) < WithinAngle) seen = true;
               }
            }
            // A point counts only if the colours 7 pixels either side of it also differ by more
            // than step, so gradient from texture with no change of colour across the side is not
            // counted.
            if (seen && !Differs(x - 7 * cosine, y - 7 * sine, x + 7 * cosine, y + 7 * sine)) seen = false;
            if (seen) count++;
         }
         return count / 80.0;
      }

      private bool Differs(double ax, double ay, double bx, double by)
      {
         int x0 = (int)Math.Round(ax), y0 = (int)Math.Round(ay);
         int x1 = (int)Math.Round(bx), y1 = (int)Math.Round(by);
         // An end outside the frame counts as different, so near the frame edge only the gradient
         // test decides.
         if (x0 < 0 || y0 < 0 || x1 < 0 || y1 < 0 || x0 >= width || x1 >= width || y0 >= height || y1 >= height)
            return true;
         int a = (y0 * width + x0) * 3, b = (y1 * width + x1) * 3;
         float most = 0;
         for (int c = 0; c < 3; c++)
            most = Math.Max(most, Math.Abs(colour[a + c] - colour[b + c]));
         return most > step;
      }
   }
}
