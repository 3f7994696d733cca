/*
 * Records chart drawing calls as a list of primitive records and later replays them onto a PDF
 * canvas. Each drawing method resolves its colours against sticky on/off stroke and fill flags,
 * snapshots the current transform and appends one ChartPrim to Prims. Translated shifts that
 * transform only while its callback runs. Render is static and separate from recording: it walks a
 * primitive list in order and draws each one in its own saved graphics state, offset by a
 * caller-given origin.
 */
using System;
using System.Collections.Generic;
using Docxpdf.Pdf;

namespace Docxpdf {
internal sealed class ChartCanvas {
    public const string Black="000000";
    public readonly List<ChartPrim> Prims=new List<ChartPrim>();
    /// <summary>
    /// Sticky switches: a null colour turns stroke or fill off, and they stay off for later calls
    /// until a non-null colour turns them back on.
    /// </summary>
    private bool _stroke=true,_fill=true;
    /// <summary>
    /// Affine matrix in PDF order a,b,c,d,e,f. It starts as the identity and is changed only inside
    /// Translated.
    /// </summary>
    private double[] _ctm={1,0,0,1,0,0};
    private string _inhStroke=Black;
    public ChartCanvas() {}
    /// <summary>
    /// hasStroke and hasFill say which flags a call may change. Line and PolyLine leave the fill
    /// flag alone, and String leaves the stroke flag alone.
    /// </summary>
    private void Flags(bool hasStroke,string stroke,bool hasFill,string fill){
        if(hasStroke) _stroke=stroke!=null;
        if(hasFill) _fill=fill!=null;
    }
    private ChartPrim Base(string kind,string stroke,string fill,double sw){
        // The matrix is cloned so that a later Translated call cannot change a primitive that has
        // already been recorded.
        return new ChartPrim{Kind=kind,Ctm=(double[])_ctm.Clone(),
            Stroke=_stroke?stroke:null,Fill=_fill?fill:null,StrokeWidth=sw};
    }
    public void Translated(double tx,double ty,Action body){
        double[] old=_ctm;
        // Prepends a translation, so tx,ty are given in the current user space. For example, with
        // old {2,0,0,2,5,5} and tx=1, ty=3, the new e is 2*1+0*3+5=7 and the new f is
        // 0*1+2*3+5=11.
        _ctm=new double[]{old[0],old[1],old[2],old[3],
            old[0]*tx+old[2]*ty+old[4],old[1]*tx+old[3]*ty+old[5]};
        // The finally restores the outer matrix even if body throws, so nested calls unwind
        // correctly.
        try{ body(); } finally{ _ctm=old; }
    }
    public void Rect(double x,double y,double w,double h,string fillColor=Black,
        string strokeColor=Black,double strokeWidth=1.0,double[] dash=null,int join=0,int cap=0){
        Flags(true,strokeColor,true,fillColor);
        ChartPrim p=Base("rect",strokeColor,fillColor,strokeWidth);
        p.X=x;p.Y=y;p.W=w;p.H=h;p.Dash=dash;p.LineJoin=join;p.LineCap=cap;
        // Remembers the last non-null rect stroke colour, which String passes to Base.
        _inhStroke=strokeColor??_inhStroke;
        Prims.Add(p);
    }
    public void Line(double x1,double y1,double x2,double y2,string strokeColor=Black,
        double strokeWidth=1.0,double[] dash=null,int join=0,int cap=0){
        Flags(true,strokeColor,false,null);
        // A line with stroke disabled records nothing at all. Render draws lines without checking
        // stroke, so it relies on this early return.
        if(!_stroke) return;
        ChartPrim p=Base("line",strokeColor,null,strokeWidth);p.Fill=null;
        p.X1=x1;p.Y1=y1;p.X2=x2;p.Y2=y2;p.Dash=dash;p.LineJoin=join;p.LineCap=cap;
        Prims.Add(p);
    }
    public void PolyLine(double[] points,string strokeColor=Black,double strokeWidth=1.0,
        double[] dash=null,int join=0,int cap=0){
        Flags(true,strokeColor,false,null);
        if(!_stroke) return;
        // points is a flat array of x,y pairs, and this check counts array entries. An array with
        // fewer than two entries throws.
        if(points.Length<2) throw new InvalidOperationException("Polyline must have 2 or more points");
        ChartPrim p=Base("polyline",strokeColor,null,strokeWidth);p.Fill=null;
        p.Points=points;p.Dash=dash;p.LineJoin=join;p.LineCap=cap;
        Prims.Add(p);
    }
    public void Polygon(double[] points,string fillColor=Black,string strokeColor=Black,
        double strokeWidth=1.0,int join=0,int cap=0){
        Flags(true,strokeColor,true,fillColor);
        ChartPrim p=Base("polygon",strokeColor,fillColor,strokeWidth);
        p.Points=points;p.LineJoin=join;p.LineCap=cap;
        Prims.Add(p);
    }
    public void Circle(double cx,double cy,double r,string fillColor=Black,
        string strokeColor=Black,double strokeWidth=1.0){
        Flags(true,strokeColor,true,fillColor);
        ChartPrim p=Base("circle",strokeColor,fillColor,strokeWidth);
        p.Cx=cx;p.Cy=cy;p.R=r;
        Prims.Add(p);
    }
    public void Ellipse(double cx,double cy,double rx,double ry,string fillColor=Black,
        string strokeColor=Black,double strokeWidth=1.0,int join=0,int cap=0,double[] dash=null){
        Flags(true,strokeColor,true,fillColor);
        ChartPrim p=Base("ellipse",strokeColor,fillColor,strokeWidth);
        p.Cx=cx;p.Cy=cy;p.Rx=rx;p.Ry=ry;p.LineJoin=join;p.LineCap=cap;p.Dash=dash;
        Prims.Add(p);
    }
    public void Wedge(double cx,double cy,double radius,double start,double end,
        double? yradius=null,double? radius1=null,double? yradius1=null,
        string fillColor=Black,string strokeColor=Black,double strokeWidth=1.0,
        int join=0,int cap=0,double[] dash=null){
        while(end<start) end+=360.0;
        Flags(true,strokeColor,true,fillColor);
        ChartPrim p=Base("wedge",strokeColor,fillColor,strokeWidth);
        p.Cx=cx;p.Cy=cy;p.R=radius;p.A0=start;p.A1=end;
        p.YRadius=yradius.HasValue?yradius.Value:radius;
        // If only one inner radius is given, both inner radii take that value. If neither is
        // given, both stay null and Render draws a pie slice instead of a ring segment.
        double? r1=radius1;double? y1=yradius1.HasValue?yradius1:radius1;
        if(r1==null) r1=y1;
        p.Radius1=r1;p.YRadius1=y1;
        p.LineJoin=join;p.LineCap=cap;p.Dash=dash;
        Prims.Add(p);
    }
    public void String(double x,double y,string text,string fontName,double fontSize,
        string fillColor=Black,string textAnchor="start"){
        Flags(false,null,true,fillColor);
        if(!_fill) return;
        // The stroke is cleared right after Base, so text is only ever filled.
        ChartPrim p=Base("string",_inhStroke,fillColor,1.0);p.Stroke=null;
        p.X=x;p.Y=y;p.Text=text;p.FontName=fontName;p.FontSize=fontSize;p.TextAnchor=textAnchor;
        Prims.Add(p);
    }
    private static bool IsIdentity(double[] m){
        // Exact comparison. A matrix that is the identity only after rounding is still emitted as
        // a transform.
        return m[0]==1&&m[1]==0&&m[2]==0&&m[3]==1&&m[4]==0&&m[5]==0;
    }
    public static void Render(IList<ChartPrim> prims,PdfCanvas canvas,double x,double y){
        // The outer save/restore scopes the origin translation to this call.
        canvas.SaveState();
        canvas.Translate(x,y);
        foreach(ChartPrim p in prims){
            // A save/restore for each primitive, done in the finally, keeps its transform,
            // colours, dash and line settings from leaking into the next primitive.
            canvas.SaveState();
            try{
                if(!IsIdentity(p.Ctm)) canvas.Transform(p.Ctm[0],p.Ctm[1],p.Ctm[2],p.Ctm[3],p.Ctm[4],p.Ctm[5]);
                bool stroke=p.Stroke!=null,fill=p.Fill!=null;
                if(stroke){
                    canvas.SetStrokeColor(p.Stroke);
                    canvas.SetLineWidth(p.StrokeWidth);
                    canvas.SetLineCap(p.LineCap);
                    canvas.SetLineJoin(p.LineJoin);
                    // The dash is set only when it is non-empty. Otherwise the pattern saved for
                    // this primitive stays in effect.
                    if(p.Dash!=null&&p.Dash.Length>0) canvas.SetDash(p.Dash,0);
                }
                if(fill) canvas.SetFillColor(p.Fill);
                switch(p.Kind){
                    case "rect":
                        if(stroke||fill) canvas.Rect(p.X,p.Y,p.W,p.H,stroke,fill);
                        break;
                    case "line":
                        canvas.Line(p.X1,p.Y1,p.X2,p.Y2);
                        break;
                    case "polyline":{
                        PdfPath path=canvas.BeginPath();
                        path.MoveTo(p.Points[0],p.Points[1]);
                        for(int i=2;i+1<p.Points.Length;i+=2) path.LineTo(p.Points[i],p.Points[i+1]);
                        // A polyline is an open path, so it is only stroked and never filled.
                        canvas.DrawPath(path,true,false,true);
                        break;}
                    case "polygon":
                        if(stroke||fill){
                            PdfPath path=canvas.BeginPath();
                            path.MoveTo(p.Points[0],p.Points[1]);
                            for(int i=2;i+1<p.Points.Length;i+=2) path.LineTo(p.Points[i],p.Points[i+1]);
                            path.Close();
                            canvas.DrawPath(path,stroke,fill,true);
                        }
                        break;
                    case "circle":
                        if(stroke||fill) canvas.Circle(p.Cx,p.Cy,p.R,stroke,fill);
                        break;
                    case "ellipse":
                        // Converts the centre and radii to the corner coordinates of the bounding
                        // box.
                        if(stroke||fill) canvas.Ellipse(p.Cx-p.Rx,p.Cy-p.Ry,p.Cx+p.Rx,p.Cy+p.Ry,stroke,fill);
                        break;
                    case "wedge":
                        if(stroke||fill){
                            double angularExtent=p.A1-p.A0;
                            double radius=p.R;
                            double yradius=p.YRadius;
                            PdfPath path=canvas.BeginPath();
                            // No inner radius, or a zero one, gives a pie slice: the path starts
                            // at the centre, follows the outer arc, and Close draws the line back
                            // to the centre.
                            if((p.Radius1==null||p.Radius1==0.0)&&(p.YRadius1==null||p.YRadius1==0.0)){
                                path.MoveTo(p.Cx,p.Cy);
                                path.ArcTo(p.Cx-radius,p.Cy-yradius,p.Cx+radius,p.Cy+yradius,p.A0,angularExtent);
                            }else{
                                double radius1=p.Radius1.GetValueOrDefault();
                                double yradius1=p.YRadius1.GetValueOrDefault();
                                path.ArcTo(p.Cx-radius,p.Cy-yradius,p.Cx+radius,p.Cy+yradius,p.A0,angularExtent);
                                // Ring segment: the outer arc runs forward from A0, and the inner
                                // arc runs backward from A1 by the same extent. Close then joins
                                // the inner arc's end to the outer arc's start.
                                path.ArcTo(p.Cx-radius1,p.Cy-yradius1,p.Cx+radius1,p.Cy+yradius1,p.A1,-angularExtent);
                            }
                            path.Close();
                            canvas.DrawPath(path,stroke,fill,true);
                        }
                        break;
                    case "string":{
                        double adjust=p.X;
                        // For "start", "inherited" or any other value, x is left unchanged. For
                        // "end" the text shifts left by its full width, and for "middle" by half.
                        // For example, x=100 with width 40 and "middle" gives 80.
                        if(p.TextAnchor!="start"&&p.TextAnchor!="inherited"){
                            double width=Fonts.FontRegistry.StringWidth(p.Text,p.FontName,p.FontSize);
                            if(p.TextAnchor=="end") adjust-=width;
                            else if(p.TextAnchor=="middle") adjust-=width*0.5;
                        }
                        canvas.SetFont(p.FontName,p.FontSize);
                        canvas.DrawString(adjust,p.Y,p.Text,0);
                        break;}
                }
            }finally{
                canvas.RestoreState();
            }
        }
        canvas.RestoreState();
    }
}
}
