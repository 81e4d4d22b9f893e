/*
 * Converts a viewport position into screen coordinates. Markers off screen or behind the camera
 * are pinned to a margin rectangle and turned toward the target.
 */
using System;
namespace HuntMod.Core {
public static class TraceMarkerLayout {
 private static bool Finite(float n){return !float.IsNaN(n)&&!float.IsInfinity(n);}
 /// <summary>
 /// Invalid input returns default, which is not visible. Example: 1000×600 with margin 50, viewport
 /// (1.5, 0.5) in front gives x=1500 and k=0.45, so the marker sits at (950, 300) with angle −90.
 /// </summary>
 public static TraceMarkerView Project(float viewportX,float viewportY,float depth,float width,float height,float margin){TraceMarkerView v=default(TraceMarkerView);if(!Finite(viewportX)||!Finite(viewportY)||!Finite(depth)||!Finite(width)||!Finite(height)||!Finite(margin)||margin<0||width<=margin*2||height<=margin*2)return v;double cx=width*0.5,cy=height*0.5,x=viewportX*width,y=viewportY*height;v.Behind=depth<=0;if(v.Behind){x=width-x;y=height-y;}double dx=x-cx,dy=y-cy;v.Edge=v.Behind||x<margin||x>width-margin||y<margin||y>height-margin;if(v.Edge){if(v.Behind&&dx*dx+dy*dy<1){dx=0;dy=-1;}if(v.Behind)dy=-Math.Abs(dy)-1;double k=Math.Min((cx-margin)/Math.Max(0.001,Math.Abs(dx)),(cy-margin)/Math.Max(0.001,Math.Abs(dy)));x=cx+dx*k;y=cy+dy*k;}v.Visible=true;v.X=(float)x;v.Y=(float)y;v.Angle=(float)(Math.Atan2(dy,dx)*180/Math.PI-90);return v;}
}
}
