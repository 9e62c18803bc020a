/*
 * Picks where the pet's art rectangle should go on each call from a desktop snapshot. If the art
 * is off the allowed work areas, it is pulled back. Over a full-screen foreground window only
 * screen corners are offered, and over a maximized one peek spots and then corners. Otherwise the
 * pet can perch, sit or peek beside nearby ordinary windows. Every candidate anchor goes through
 * Consider, which rejects spots that are off screen or covered, asks FindRoute for a short
 * axis-aligned path and keeps the lowest Score. The chosen window, pose and side are remembered
 * between calls so Score can favour staying put, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MiriTro {
	// The pet state lives here; Pet owns only rendering/input/settings.
	internal sealed class PetPlacement {
		/// <summary>
		/// Target of the last returned placement; SameTarget and Score reward anchors that match
		/// it, and Step drops it once its window vanishes, changes process or becomes excluded.
		/// </summary>
		DesktopWindow tracked;
		TopologyPose trackedPose;
		int trackedSide;

		internal void Reset() {
			tracked = null; trackedPose = TopologyPose.None; trackedSide = 0;
		}

		internal Placement Step(TopologySnapshot map, Rect art, TopologyOptions options, bool paused=false) {
			var stay=new Placement(art.Location, TopologyPose.None, 0, null, null);
			// Every early exit returns the art's current location with pose None and no window.
			if(paused || map==null || !options.Enabled || map.Screens.Count==0) { Reset(); return stay; }
			// The home screen is the one holding the art's center, else the nearest work area.
			var home=NearestScreen(map.Screens, art);
			// With CrossScreen off, every spot and every route must fit inside the home screen's
			// work area alone.
			var allowed=options.CrossScreen ? map.Screens : (IList<DesktopScreen>)new[]{home};
			if(!Within(art, allowed)) {
				// Art already outside the allowed area is only pulled back 4 units inside the home
				// work area on this call; no window is attached.
				var pos=Clamp(art, home.Work, 4); Reset();
				// The clamped spot can still fail Within, for example when the art is larger than
				// the work area, and then the art stays where it is.
				return Within(new Rect(pos,art.Size), allowed) ? new Placement(pos, TopologyPose.None, 0,null,null) : stay;
			}
			if(!map.HasWindows) { Reset(); return stay; }
			var foreground=map.Find(map.Foreground);
			Anchor best=null; Route route=null; var bestScore=double.PositiveInfinity;

			// A full-screen game/video owns its whole display. Never climb over it; only its corners are offered.
			if(foreground!=null && !foreground.Excluded && foreground.Facts.Fullscreen && (options.Climb||options.Peek)) {
				DesktopScreen owner=null; double coverage=0;
				// The owner is the screen sharing the largest area with the full-screen frame.
				foreach(var s in map.Screens) { var i=Rect.Intersect(s.Bounds,foreground.Frame); var v=i.IsEmpty?0:i.Width*i.Height; if(v>coverage){coverage=v;owner=s;} }
				if(owner!=null && (options.CrossScreen || owner==home)) {
					var w=owner.Work; var corners=new[]{new Point(w.Left+7,w.Top+7),new Point(w.Right-art.Width-7,w.Top+7),new Point(w.Left+7,w.Bottom-art.Height-7),new Point(w.Right-art.Width-7,w.Bottom-art.Height-7)};
					// Infinite reach lets a corner win however far away it is, and the Corner pose
					// keeps the full-screen window itself from blocking it.
					foreach(var p in corners) Consider(map,allowed,art,new Anchor{Point=p,Approach=p,Window=foreground,Pose=TopologyPose.Corner},double.PositiveInfinity,ref best,ref route,ref bestScore);
					if(best!=null){tracked=best.Window;trackedPose=best.Pose;trackedSide=best.Side;return new Placement(best.Point,best.Pose,best.Side,best.Slice,best.Window);}
				}
				// No usable corner, or an owner on another screen while CrossScreen is off, leaves
				// the pet where it is.
				Reset(); return stay;
			}
			if(tracked!=null){var same=map.Find(tracked.Handle); if(same==null || same.Pid!=tracked.Pid || same.Excluded) tracked=null;}
			// Sensitivity 1, 2 and 3 allow travel of 1.3, 2.6 and 4.2 art widths, and any other
			// value uses 2.6; a 100-wide art at sensitivity 3 may move 420.
			var reach=art.Width*(options.Sensitivity==1?1.3:options.Sensitivity==3?4.2:2.6);

			if (foreground != null && !foreground.Excluded && foreground.Facts.Maximized && !foreground.Facts.Fullscreen && Overlaps(home.Work,foreground.Frame) && Overlaps(art,foreground.Frame)) {
				var work=home.Work;
				if(options.WantsMaximizedPeek(foreground.Facts)) {
					var frame=Rect.Intersect(work,foreground.Frame);
					// Peeks need the visible part of the frame to be at least 6 wider and 14
					// taller than the art. Each side tries the art's current y clamped into range,
					// then the top and bottom insets.
					if(frame.Width>=art.Width+6 && frame.Height>=art.Height+14) foreach(var side in new[]{-1,1})
						foreach(var y in new[]{Limit(art.Y,frame.Top+7,frame.Bottom-art.Height-7),frame.Top+7,frame.Bottom-art.Height-7}) {
							var p=new Point(side<0?frame.Left+3:frame.Right-art.Width-3,y);
							Consider(map,allowed,art,new Anchor{Point=p,Approach=p,Window=foreground,Pose=TopologyPose.MaximizedPeek,Side=side},reach,ref best,ref route,ref bestScore);
						}
				}
				// The four work-area corners are tried only when no maximized peek survived.
				if(best==null) foreach(var x0 in new[]{work.Left+7,work.Right-art.Width-7}) foreach(var y0 in new[]{work.Top+7,work.Bottom-art.Height-7}) {
					var p=new Point(x0,y0); Consider(map,allowed,art,new Anchor{Point=p,Approach=p,Window=foreground,Pose=TopologyPose.Corner},double.PositiveInfinity,ref best,ref route,ref bestScore);
				}
			} else {
				// Only the first six nearby windows in map.Windows order are examined, but the
				// foreground and tracked windows are examined even past that count.
				int inspected=0;
				foreach(var w in map.Windows) {
					if(w.Excluded || w.Facts.Maximized || w.Facts.Fullscreen || Gap(art,w.Frame)>reach) continue;
					bool selected=w==foreground || (tracked!=null && w.Handle==tracked.Handle);
					if(inspected++>=6 && !selected) continue;
					var f=w.Frame;
					if(options.Climb && f.Width>=art.Width){
						// A perch keeps the art's x clamped over the frame and sits 3 units above
						// its top edge.
						var p=new Point(Limit(art.X,f.Left,f.Right-art.Width),f.Top-art.Height-3);
						Consider(map,allowed,art,new Anchor{Point=p,Approach=p,Window=w,Pose=TopologyPose.Perch},reach,ref best,ref route,ref bestScore);
					}
					if((options.Climb||options.Peek) && f.Height>=art.Height*.6) {
						// The upper bound is raised to top+4 when the window is too short, so
						// Limit never gets max below min.
						var y=Limit(art.Y,f.Top+4,Math.Max(f.Top+4,f.Bottom-art.Height-4));
						foreach(var side in new[]{-1,1}) {
							var p=new Point(side<0 ? f.Left-art.Width-3 : f.Right+3,y);
							if(options.Climb) Consider(map,allowed,art,new Anchor{Point=p,Approach=p,Window=w,Pose=TopologyPose.Sit,Side=side},reach,ref best,ref route,ref bestScore);
							if(options.Peek) {
								// This much of the art overlaps the window; the slice is the part left outside it.
								var v=Math.Min(art.Width*.43,f.Width*.45); var peekAt=new Point(side<0?f.Left-art.Width+v:f.Right-v,y); var s=new Rect(side<0?peekAt.X:f.Right,peekAt.Y,art.Width-v,art.Height);
								if(y+art.Height<=f.Bottom-3) Consider(map,allowed,art,new Anchor{Point=peekAt,Approach=p,Window=w,Pose=TopologyPose.Peek,Side=side,Slice=s},reach,ref best,ref route,ref bestScore);
							}
						}
					}
				}
				// As a last resort only the first window overlapping the art is used, since the
				// loop breaks after it. Spots 5 units off each edge get no window, so every window
				// blocks them and Score is travel alone.
				if(best==null) foreach(var w in map.Windows) { if(w.Excluded||w.Facts.Fullscreen||!Overlaps(art,w.Frame))continue;var f=w.Frame;
					foreach(var p in new[]{new Point(f.Left-art.Width-5,art.Y),new Point(f.Right+5,art.Y),new Point(art.X,f.Top-art.Height-5),new Point(art.X,f.Bottom+5)})
						Consider(map,allowed,art,new Anchor{Point=p,Approach=p},reach,ref best,ref route,ref bestScore);break;}
			}
			if(best==null){tracked=null;return stay;}
			tracked=best.Window;trackedPose=best.Pose;trackedSide=best.Side;return new Placement(best.Point,best.Pose,best.Side,best.Slice,best.Window);
		}

		/// <summary>
		/// Tests one anchor and replaces best, route and bestScore when it scores lower. Corner,
		/// maximized-peek and peek anchors may overlap their own window; every other window at or
		/// above it must stay clear.
		/// </summary>
		void Consider(TopologySnapshot map,IList<DesktopScreen>allowed,Rect art,Anchor anchor,double reach,ref Anchor best,ref Route route,ref double bestScore) {
			var spot=new Rect(anchor.Point,art.Size);
			bool target=anchor.Pose==TopologyPose.Corner || anchor.Pose==TopologyPose.MaximizedPeek;
			var except=target||anchor.Pose==TopologyPose.Peek ? anchor.Window : null;
			var blockers=VisibleBlockers(map.Windows,anchor.Window);
			if(!Within(spot,allowed)||!Clear(spot,blockers,except)) return;
			if(anchor.Slice!=null) {
				bool current=SameTarget(anchor) && trackedPose==TopologyPose.Peek && trackedSide==anchor.Side;
				// A current peek has the same target, pose and side as the tracked one and lies
				// within max(3, 30% of width) of the art, which is 30 for a 100-wide art.
				if(current && (anchor.Point-art.Location).Length<=Math.Max(3,art.Width*.3) && Overlaps(art,anchor.Window.Frame) && Clear(Union(art,spot),blockers,except)) {
					// The existing peek already sits at its window; keep it instead of sliding in again
					// from the approach point.
					var without=Score(anchor,0,map.Foreground,art.Width);
					if(without<bestScore) { bestScore=without;best=anchor;route=new Route{First=anchor.Approach}; }
					return;
				}
				// The slide from the approach point into the peek must stay on screen and clear of other windows.
				if(!Within(Union(spot,new Rect(anchor.Approach,art.Size)),allowed)||!Clear(Union(spot,new Rect(anchor.Approach,art.Size)),blockers,except)) return;
			}
			// Only corner and maximized-peek routes may pass through the anchor window; other
			// routes must go around it.
			var candidate=FindRoute(art,anchor.Approach,allowed,blockers,target?except:null,reach);
			if(candidate==null) return; var score=Score(anchor,candidate.Length,map.Foreground,art.Width);
			if(score<bestScore){best=anchor;route=candidate;bestScore=score;}
		}
		// Only windows at or above the target in Z order block it.
		static IList<DesktopWindow> VisibleBlockers(IList<DesktopWindow> windows,DesktopWindow target) {
			// Without a target window every window blocks. The target itself passes the rank test,
			// which is why callers pass it as except.
			if(target==null) return windows; var list=new List<DesktopWindow>();
			foreach(var w in windows) if(w.Rank<=target.Rank) list.Add(w);return list;
		}
		bool SameTarget(Anchor a){return tracked!=null && a.Window!=null && tracked.Handle==a.Window.Handle && tracked.Pid==a.Window.Pid;}
		/// <summary>
		/// Travel plus, for a non-foreground window, a penalty of 8 widths + 7 + half its Rank
		/// capped at 20. Peeks get 16% of the width off, and repeating the tracked target, pose and
		/// side gets 35% off. For a 100-wide art beside a rank-4 window the penalty is 809, so with
		/// travel capped at 4.2 widths any reachable foreground anchor wins.
		/// </summary>
		double Score(Anchor a,double travel,IntPtr foreground,double width){
			if(a.Window==null) return travel;
			return travel + (a.Window.Handle==foreground?0:width*8+7+Math.Min(20,a.Window.Rank*.5)) - (a.Pose==TopologyPose.Peek?width*.16:0) - (SameTarget(a)&&a.Pose==trackedPose&&a.Side==trackedSide?width*.35:0);
		}

		/// <summary>
		/// Returns null unless the goal is clear and its Manhattan distance is within reach. Both
		/// L-shaped paths are tried first, and detours around up to six nearby blockers only when
		/// both fail.
		/// </summary>
		static Route FindRoute(Rect start,Point goal,IList<DesktopScreen>screens,IList<DesktopWindow>blockers,DesktopWindow except,double reach) {
			if(!Clear(new Rect(goal,start.Size),blockers,except))return null; var a=start.Location; var distance=Math.Abs(goal.X-a.X)+Math.Abs(goal.Y-a.Y); if(distance>reach)return null;
			Route best=null;
			TryRoute(new[]{a,new Point(goal.X,a.Y),goal},start.Size,screens,blockers,except,reach,ref best);
			TryRoute(new[]{a,new Point(a.X,goal.Y),goal},start.Size,screens,blockers,except,reach,ref best);
			if(best!=null)return best;
			int count=0;
			foreach(var w in blockers) {
				// The except window and far windows are skipped without counting toward the six.
				if(w==except||Gap(start,w.Frame)>reach)continue; if(count++>=6)break; var f=w.Frame;
				// Detours pass 3 units beside a blocker's left or right edge, or above or below
				// it.
				foreach(var x in new[]{f.Left-start.Width-3,f.Right+3}) TryRoute(new[]{a,new Point(x,a.Y),new Point(x,goal.Y),goal},start.Size,screens,blockers,except,reach,ref best);
				foreach(var y in new[]{f.Top-start.Height-3,f.Bottom+3}) TryRoute(new[]{a,new Point(a.X,y),new Point(goal.X,y),goal},start.Size,screens,blockers,except,reach,ref best);
			}
			return best;
		}
		static void TryRoute(Point[] points,Size size,IList<DesktopScreen>screens,IList<DesktopWindow>blockers,DesktopWindow except,double reach,ref Route best) {
			double length=0; var first=points[0]; for(int i=1;i<points.Length;i++)length+=(points[i]-points[i-1]).Length;
			// Paths longer than reach, or no shorter than the best so far, are dropped before any
			// overlap test.
			if(length>reach || (best!=null && length>=best.Length))return;
			for(int i=1;i<points.Length;i++) {
				if(points[i]==points[i-1])continue;
				// Each segment is checked as the union of the start and end rectangles, the full
				// area swept by the move.
				var before=new Rect(points[i-1],size); var after=new Rect(points[i],size); var path=Union(before,after);
				if(!Within(path,screens))return;
				foreach(var blocker in blockers) {
					if(blocker==except || !Overlaps(path,blocker.Frame)) continue;
					// A blocker may be touched only on the first real move, and only when the art
					// starts on it, ends off it and moves outward. Any later overlap rejects the
					// path.
					if(first!=points[0] || !Overlaps(before,blocker.Frame) || Overlaps(after,blocker.Frame) || !Outward(before,after,blocker.Frame)) return;
				}
				// first becomes the end of the first non-empty move and stays fixed after that.
				if(first==points[0]) first=points[i];
			}
			best=new Route{First=first,Length=length};
		}
		// A route may leave a blocker it starts on only when its first move points away from the blocker's center.
		static bool Outward(Rect from,Rect to,Rect blocker) {
			// Horizontal moves compare centres on x, vertical moves on y; moving left is outward
			// when the art's centre is at or left of the blocker's centre.
			if(from.X!=to.X) return to.X<from.X ? from.Left+from.Width*.5<=blocker.Left+blocker.Width*.5 : from.Left+from.Width*.5>=blocker.Left+blocker.Width*.5;
			return to.Y<from.Y ? from.Top+from.Height*.5<=blocker.Top+blocker.Height*.5 : from.Top+from.Height*.5>=blocker.Top+blocker.Height*.5;
		}
		/// <summary>
		/// Returns the first screen whose bounds contain the art's centre. Otherwise it returns the
		/// screen whose work area is nearest by squared distance, with ties going to the earlier
		/// screen. The list must not be empty.
		/// </summary>
		internal static DesktopScreen NearestScreen(IList<DesktopScreen> screens,Rect art) {
			var best=screens[0];
			var p=new Point(art.X+art.Width*.5,art.Y+art.Height*.5);
			double score=double.PositiveInfinity;
			foreach(var s in screens) {
				if(s.Bounds.Contains(p)) return s;
				var w=s.Work;
				double d=(p-new Point(Limit(p.X,w.Left,w.Right),Limit(p.Y,w.Top,w.Bottom))).LengthSquared;
				if(d<score){score=d;best=s;}
			}
			return best;
		}
		static Point Clamp(Rect art,Rect bounds,double margin){
			// When the art doesn't fit between the margins, Limit returns min and the art is
			// aligned to the left or top margin.
			return new Point(Limit(art.X,bounds.Left+margin,bounds.Right-art.Width-margin),Limit(art.Y,bounds.Top+margin,bounds.Bottom-art.Height-margin));
		}
		static double Limit(double value,double min,double max){return Math.Max(min,Math.Min(max,value));}
		/// <summary>
		/// Adds the horizontal and vertical separation, with 0 on an axis where the two overlap: 10
		/// apart sideways and 5 apart vertically gives 15.
		/// </summary>
		static double Gap(Rect a,Rect b){return Math.Max(0,Math.Max(a.Left-b.Right,b.Left-a.Right))+Math.Max(0,Math.Max(a.Top-b.Bottom,b.Top-a.Bottom));}
		static bool Clear(Rect area,IList<DesktopWindow> blockers,DesktopWindow except) {
			foreach(var w in blockers) if(w!=except && Overlaps(area,w.Frame)) return false; return true;
		}
		static Rect Union(Rect a,Rect b){a.Union(b);return a;}
		/// <summary>
		/// The comparisons are strict, so rectangles that only share an edge do not overlap.
		/// </summary>
		static bool Overlaps(Rect a,Rect b){return a.Left<b.Right && a.Right>b.Left && a.Top<b.Bottom && a.Bottom>b.Top;}
		/// <summary>
		/// If no single work area holds the area, each screen's work area is cut away from the
		/// remaining pieces in turn. Each piece splits into left and right columns and top and
		/// bottom strips around the intersection, and the test succeeds once nothing remains.
		/// </summary>
		internal static bool Within(Rect area,IList<DesktopScreen> screens) {
			foreach(var s in screens) if(s.Work.Contains(area)) return true;
			// The area must be covered by the union of the work areas.
			var remaining=new List<Rect>{area};
			foreach(var screen in screens) {
				var next=new List<Rect>();
				foreach(var r in remaining) {
					var i=Rect.Intersect(r,screen.Work);
					if(i.IsEmpty || i.Width<=0 || i.Height<=0) next.Add(r);
					else {
						Add(next,r.Left,r.Top,i.Left,r.Bottom);Add(next,i.Right,r.Top,r.Right,r.Bottom);
						Add(next,i.Left,r.Top,i.Right,i.Top);Add(next,i.Left,i.Bottom,i.Right,r.Bottom);
					}
				}
				if(next.Count==0) return true; remaining=next;
			}
			return false;
		}
		static void Add(List<Rect> list,double l,double t,double r,double b) {
			// Pieces 0.01 or thinner are dropped, so rounding slivers along shared screen edges
			// don't count as uncovered.
			if(r-l>.01&&b-t>.01) list.Add(new Rect(l,t,r-l,b-t));
		}

		/// <summary>
		/// Point is where the art ends and Approach is where the route aims; the two differ only
		/// for peeks, and only peeks carry a Slice.
		/// </summary>
		sealed class Anchor{internal Point Point;internal Point Approach;internal TopologyPose Pose;internal DesktopWindow Window;internal int Side;internal Rect?Slice;}
		/// <summary>
		/// First is the end of the first non-empty move and Length is the whole path length.
		/// </summary>
		sealed class Route{internal Point First;internal double Length;}
	}
}
