/*
 * Plays a short burst of animated shapes over a host canvas, using a fixed pool of eight Path
 * elements that the constructor creates once and every burst reuses. Play first calls Stop to
 * clear any running animations. It then resolves the requested id, including a non-repeating
 * random pick among the first five, and for each active particle chooses a start point, shape,
 * brush and size before starting translate, rotate and opacity animations. All timelines use
 * FillBehavior.Stop, so every shape drops back to its local opacity of 0 when they end. The layer
 * is not hit-testable, so clicks reach the host underneath.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MiriTro
{
    sealed class ClickEffects
    {
        /// <summary>
        /// Play picks random effects by index 0 to 4, so the five concrete effects must stay ahead
        /// of "random" and "none".
        /// </summary>
        internal static readonly string[] Ids = { "hearts", "stars", "bubbles", "petals", "confetti", "random", "none" };
        /// <summary>
        /// Each geometry is parsed once and frozen, so one shared instance can be assigned to any
        /// pooled path.
        /// </summary>
        static readonly Geometry heart = Frozen("M 10,5 C 5,-2 -1,2 1,8 C 2,11 6,15 10,17 C 15,13 19,10 19,6 C 19,0 13,0 10,5 Z");
        static readonly Geometry star = Frozen("M 10,0 L 13,7 L 20,8 L 15,13 L 16,20 L 10,16 L 3,20 L 5,12 L 0,7 L 7,6 Z");
        static readonly Geometry petal = Frozen("M 9,20 C 1,18 -3,6 3,0 L 7,4 L 10,0 C 16,7 14,15 9,20 Z");
        static readonly Geometry square = Frozen("M 2,0 L 12,0 L 14,19 L 0,19 Z");
        /// <summary>
        /// Hearts use only colors[0] or lilac; bubbles, stars and confetti pick any entry.
        /// </summary>
        static readonly Brush[] colors = { Theme.Pink, Theme.Gold, Theme.B("#A9DCD4"), Theme.B("#BCAAE8"), Theme.B("#A6CDEE") };
        static readonly Brush lilac = Theme.B("#E1C4EB");
        static readonly Geometry bubble = Frozen("M 10,0 A 10,10 0 1 1 9.99,0 Z M 4,8 Q 4,4 9,3");
        /// <summary>
        /// The concrete effect actually played, with "random" already resolved, or "none" for an
        /// off or unknown id; it stays null until the first Play, and Stop leaves it unchanged.
        /// </summary>
        internal string LastEffect { get; private set; }
        /// <summary>
        /// How many pooled paths the last Play animated: 8, or 3 in reduced mode, and 0 after Stop
        /// or "none".
        /// </summary>
        internal int ActiveCount { get; private set; }
        readonly Path[] particles = new Path[8];
        readonly Canvas layer = new Canvas { IsHitTestVisible = false };
        readonly Random random = new Random();
        /// <summary>
        /// Ids index of the last random pick; -1 means no pick yet, so the first random draw is
        /// never adjusted.
        /// </summary>
        int previous = -1;
        readonly double centerY;

        /// <summary>
        /// The layer copies the parent's Width and Height once, so a later resize of the parent is
        /// not followed. Each path gets its own group with the rotate at index 0 and the translate
        /// at index 1; Play and Stop cast the children by position, so this order must stay.
        /// </summary>
        internal ClickEffects(Canvas parent, double centerY)
        {
            this.centerY = centerY;
            layer.Height = parent.Height; layer.Width = parent.Width;
            // Z-index 20 draws the particles above the parent's other children.
            Panel.SetZIndex(layer, 20); parent.Children.Add(layer);
            for (int index = 0; index < particles.Length; index++)
            {
                TransformGroup group = new TransformGroup();
                group.Children.Add(new RotateTransform());
                group.Children.Add(new TranslateTransform());
                Path path = new Path { Width = 18, Height = 18, Stretch = Stretch.Uniform, Opacity = 0, RenderTransform = group, RenderTransformOrigin = new Point(.5, .5), StrokeThickness = 1.2 };
                particles[index] = path; layer.Children.Add(path);
            }
        }
        internal static bool IsId(string id) { return Array.IndexOf(Ids, id) >= 0; }
        static Geometry Frozen(string data) { Geometry geometry = Geometry.Parse(data); geometry.Freeze(); return geometry; }
        internal void Play(string id, bool reduced)
        {
            // Stopping first makes a rapid repeat click restart the pool instead of stacking
            // animations on the same paths.
            Stop();
            // Unknown ids are treated like "none".
            if (!IsId(id) || id == "none") { LastEffect = "none"; return; }
            if (id == "random")
            {
                int next = random.Next(5);
                // A repeat is shifted by 1 to 4 and wrapped, so it always differs: with previous 2
                // and a draw of 2, Next(4)=3 gives (2+1+3)%5 = 1.
                if (next == previous) next = (next + 1 + random.Next(4)) % 5;
                previous = next; id = Ids[next];
            }
            // Pool paths beyond ActiveCount keep the opacity 0 that Stop just set, so they stay
            // hidden.
            LastEffect = id; ActiveCount = reduced ? 3 : 8;
            // Layers narrower than 180 shrink sizes and distances to 65%. Petals and confetti fall
            // downward.
            bool compact = layer.Width < 180; bool fall = id == "petals" || id == "confetti";
            // theta rotates the whole ring of start points at random on each burst.
            double scale = compact ? .65 : 1, theta = Pick(0, Math.PI * 2);
            Point[] origins = new Point[ActiveCount];
            for (int index = 0; index < ActiveCount; index++)
            {
                Path path = particles[index];
                double startX = 0, startY = 0;
                // Up to 12 tries to place the particle at least 17*scale px from the earlier ones;
                // if every try is crowded, the last try is kept.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // Particles are spread evenly around the ring, with slots of 2π/ActiveCount
                    // (45° for 8), jittered by up to ±0.48 slot plus ±0.18 rad.
                    double angle = theta + (index + Pick(-.48, .48)) * Math.PI * 2 / ActiveCount + Pick(-.18, .18);
                    // The horizontal reach is 17% to 34% of the layer width from the centre.
                    startX = layer.Width / 2 + Math.Cos(angle) * Pick(.5, 1) * layer.Width * .34;
                    // The vertical offset is 20 to 61 px, raised 18 px for falling effects so they
                    // have room to drop, then scaled and kept 14 px inside the layer.
                    startY = Bound(centerY + scale * (Math.Sin(angle) * Pick(20, 61) - (fall ? 18 : 0)), 14, layer.Height - 14);
                    bool crowded = false;
                    for (int previous = 0; previous < index; previous++)
                        if ((origins[previous] - new Point(startX, startY)).Length < 17 * scale) { crowded = true; break; }
                    if (!crowded) break;
                }
                origins[index] = new Point(startX, startY);
                // Anything unmatched gets the bubble shape; after id resolution, only "bubbles"
                // reaches that branch.
                path.Data = id == "hearts" ? heart : id == "stars" ? star : id == "petals" ? petal : id == "confetti" ? square : bubble;
                Brush foreground = id == "hearts" ? (random.Next(3) == 0 ? lilac : colors[0]) : id == "petals" ? (random.Next(2) == 0 ? Theme.Pink : lilac) : colors[random.Next(colors.Length)];
                path.Fill = id == "bubbles" ? Brushes.Transparent : foreground;
                path.Stroke = id == "bubbles" ? foreground : Brushes.White;
                // A square base size: 10 to 19 px for confetti, 13 to 25 px for the rest, times
                // scale.
                path.Width = path.Height = scale * (id == "confetti" ? Pick(10, 19) : Pick(13, 25));
                // Petals are narrowed to 52% to 78% and stretched to fill. Other effects reset
                // Stretch because pooled paths keep settings from earlier bursts.
                if (id == "petals") { path.Width *= Pick(.52, .78); path.Stretch = Stretch.Fill; } else path.Stretch = Stretch.Uniform;
                // Canvas.Left and Canvas.Top centre the path on its start point, while the
                // translate animates an offset from there.
                Canvas.SetLeft(path, startX - path.Width / 2); Canvas.SetTop(path, startY - path.Height / 2);
                TransformGroup group = (TransformGroup)path.RenderTransform;
                RotateTransform rotate = (RotateTransform)group.Children[0]; TranslateTransform translate = (TranslateTransform)group.Children[1];
                // Duration is the base plus -145 to 180 ms, so petals run 955 to 1280 ms.
                // Particles left of centre drift left and the rest drift right.
                double duration = (id == "petals" ? 1100 : id == "bubbles" ? 990 : 805) + Pick(-145, 180), direction = startX < layer.Width / 2 ? -1 : 1;
                // Falling effects drop 32 to 61 px. Stars move vertically by 45% of their start
                // offset from centerY, plus jitter. Others rise 25 to 63 px.
                double endX = direction * Pick(9, 35) * scale + Pick(-14, 14) * scale, endY = (fall ? Pick(32, 61) : id == "stars" ? (startY - centerY) * .45 + Pick(-23, 12) : Pick(-63, -25)) * scale;
                // The end offsets are clamped so the final position stays 14 px inside the layer.
                double xCorrection = Bound(startX + endX, 14, layer.Width - 14) - startX, yCorrection = Bound(startY + endY, 14, layer.Height - 14) - startY;
                // A random delay of 0 to 175 ms staggers the particles.
                TimeSpan delay = TimeSpan.FromMilliseconds(Pick(0, 175)); bool floating = id == "petals" || id == "bubbles";
                DoubleAnimationUsingKeyFrames xAnimation = Track(delay, duration, reduced);
                // At 46% of the time, x reaches 46% of its travel plus a wobble of ±16 px for
                // floating shapes or ±4 px otherwise, clamped into the layer.
                xAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(Bound(startX + xCorrection * .46 + Pick(floating ? -16 : -4, floating ? 16 : 4) * scale, 14, layer.Width - 14) - startX, KeyTime.FromPercent(.46), new SineEase { EasingMode = EasingMode.EaseOut }));
                xAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(xCorrection, KeyTime.FromPercent(1), new SineEase { EasingMode = EasingMode.EaseInOut }));
                // y uses Motion's cubic ease-out.
                DoubleAnimation yAnimation = Motion(0, yCorrection, duration, reduced), rotation;
                // Falling effects instead ease in, so they speed up as they drop.
                if (fall) yAnimation.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn };
                // Bubbles start upright. Falling shapes start and spin over much wider ranges.
                double angleFrom = id == "bubbles" ? 0 : Pick(fall ? -92 : -20, fall ? 92 : 20);
                rotation = Motion(angleFrom, angleFrom + Pick(fall ? -210 : -35, fall ? 210 : 35), duration, reduced);
                // This gives y and rotation the same delay that Track already set on the x
                // timeline, so all three start together.
                yAnimation.BeginTime = rotation.BeginTime = delay;
                translate.BeginAnimation(TranslateTransform.XProperty, xAnimation); translate.BeginAnimation(TranslateTransform.YProperty, yAnimation); rotate.BeginAnimation(RotateTransform.AngleProperty, rotation);
                DoubleAnimationUsingKeyFrames fade = Track(delay, duration, reduced);
                // Fade keyframe times count from the end of the delay: up to .95 within 58 to 135
                // ms, .85 at 45% of the duration, then 0 at the end.
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(Pick(58, 135)))));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(.85, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(duration * .45))));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(duration))));
                path.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }
        /// <summary>
        /// Uniform draw in [min, max).
        /// </summary>
        double Pick(double min, double max) { return min + (max - min) * random.NextDouble(); }
        static double Bound(double value, double min, double max) { return Math.Max(min, Math.Min(max, value)); }
        /// <summary>
        /// Starts at keyframe value 0 so the translate offset begins at the start point. Reduced
        /// mode requests 12 frames per second instead of 30.
        /// </summary>
        static DoubleAnimationUsingKeyFrames Track(TimeSpan delay, double ms, bool reduced)
        {
            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames { BeginTime = delay, Duration = TimeSpan.FromMilliseconds(ms), FillBehavior = FillBehavior.Stop };
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0))); Timeline.SetDesiredFrameRate(animation, reduced ? 12 : 30); return animation;
        }
        static DoubleAnimation Motion(double from, double to, double ms, bool reduced)
        {
            DoubleAnimation animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { FillBehavior = FillBehavior.Stop, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Timeline.SetDesiredFrameRate(animation, reduced ? 12 : 30); return animation;
        }
        /// <summary>
        /// Passing null removes each animation, and the local values (opacity 0, untransformed)
        /// then apply at once. LastEffect is left as it was.
        /// </summary>
        internal void Stop()
        {
            ActiveCount = 0;
            foreach (Path shape in particles)
            {
                shape.BeginAnimation(UIElement.OpacityProperty, null); shape.Opacity = 0;
                TransformGroup group = (TransformGroup)shape.RenderTransform;
                ((RotateTransform)group.Children[0]).BeginAnimation(RotateTransform.AngleProperty, null);
                ((TranslateTransform)group.Children[1]).BeginAnimation(TranslateTransform.XProperty, null);
                ((TranslateTransform)group.Children[1]).BeginAnimation(TranslateTransform.YProperty, null);
            }
        }
    }
}
