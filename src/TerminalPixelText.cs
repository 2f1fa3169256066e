/*
 * Renders text into a point-filtered texture on a RawImage, drawing glyphs from the ui_font atlas.
 * Set normalizes line endings and tabs, attaches or reuses a renderer on the image, and UpdateText
 * wraps the text to the pixel width, copies each tinted glyph cell at an integer scale and swaps
 * in the new texture. Unchanged text, width, scale, color and centering only reassign the cached
 * texture. Each renderer owns its texture and destroys it on replacement, Clear or destruction,
 * while the atlas pixels are shared statically.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MineKnuckle {
/// <summary>Wrapped bitmap text using Minecraft's actual font atlas.</summary>
public sealed class TerminalPixelText : MonoBehaviour {
    /// <summary>
    /// Atlas cells are 16 pixels square in a 16-column grid, but lines advance only 12 unscaled
    /// pixels.
    /// </summary>
    const int Cell=16,Line=12;
    static Texture2D atlas;static Color32[] atlasPixels;
    RawImage target;Texture2D owned;string previousText;int previousWidth,previousScale;
    bool previousCentered;Color32 previousColor;Vector2Int size;

    public static Vector2Int Set(RawImage target,string text,int maxPixelWidth,int pixelScale,
        Color color,bool centered=false) {
        if(target==null)return Vector2Int.zero;if(maxPixelWidth<1)throw new ArgumentOutOfRangeException("maxPixelWidth");
        if(pixelScale<1)throw new ArgumentOutOfRangeException("pixelScale");
        text=(text??"").Replace("\r\n","\n").Replace('\r','\n').Replace("\t","    ");
        // Empty text hides the image instead of building a zero-height texture.
        if(text.Length==0){Clear(target);return Vector2Int.zero;}
        TerminalPixelText renderer=target.GetComponent<TerminalPixelText>();
        if(renderer==null)renderer=target.gameObject.AddComponent<TerminalPixelText>();
        renderer.target=target;return renderer.UpdateText(text,maxPixelWidth,pixelScale,color,centered);
    }
    public static void Clear(RawImage target) {
        if(target==null)return;TerminalPixelText renderer=target.GetComponent<TerminalPixelText>();
        if(renderer!=null)renderer.Release();target.texture=null;target.enabled=false;
    }
    Vector2Int UpdateText(string text,int width,int scale,Color32 color,bool centered) {
        if(owned!=null&&previousText==text&&previousWidth==width&&previousScale==scale
            &&previousCentered==centered&&Same(previousColor,color)) {Present();return size;}
        Texture2D source=MinecraftAssets.Texture("ui_font");
        // Atlas pixels are re-read only when MinecraftAssets returns a different texture object.
        if(!ReferenceEquals(atlas,source)||atlasPixels==null) {
            atlas=source;atlasPixels=source.GetPixels32();
        }
        List<string> lines=Wrap(text,width,scale);
        // checked turns an oversized buffer into OverflowException instead of a wrapped size; e.g.
        // 3 lines at scale 2 are 72 pixels high.
        int height=checked(lines.Count*Line*scale);
        Color32[] image=new Color32[checked(width*height)];
        for(int row=0;row<lines.Count;row++) {
            string line=lines[row];
            // e.g. width 100 and a line measuring 30 at scale 2 starts at x 20.
            int x=centered?(width-Measure(line)*scale)/2:0;
            foreach(char c in line) {
                int glyph=Glyph(c);
                // e.g. glyph 37 is column 5, row 2, so its cell starts 80 pixels right and 32 down
                // from the atlas top.
                int sx=glyph%Cell*Cell,sy=glyph/Cell*Cell;
                for(int gy=0;gy<Cell;gy++)for(int gx=0;gx<Cell;gx++) {
                    // Texture rows run bottom-up, so the atlas row is flipped to read from the
                    // top, and output rows are flipped the same way when written.
                    Color32 p=atlasPixels[(source.height-1-sy-gy)*source.width+sx+gx];
                    if(p.a==0)continue;
                    Color32 tinted=new Color32(Multiply(p.r,color.r),Multiply(p.g,color.g),
                        Multiply(p.b,color.b),Multiply(p.a,color.a));
                    for(int yy=0;yy<scale;yy++)for(int xx=0;xx<scale;xx++) {
                        int tx=x+gx*scale+xx,ty=row*Line*scale+gy*scale+yy;
                        // The bounds check clips cell pixels that run past the width or below the
                        // last line.
                        if(tx>=0&&tx<width&&ty>=0&&ty<height)image[(height-1-ty)*width+tx]=tinted;
                    }
                }
                // The pen moves by the glyph's advance, not the 16-pixel cell width.
                x+=MinecraftFontData.Advance[glyph]*scale;
            }
        }
        Texture2D texture=null;
        try {
            texture=new Texture2D(width,height,TextureFormat.RGBA32,false);
            texture.name="MineKnuckle terminal bitmap text";texture.filterMode=FilterMode.Point;
            texture.wrapMode=TextureWrapMode.Clamp;texture.hideFlags=
                HideFlags.DontSave;
            // Apply uploads the pixels and drops the readable CPU copy; a failure destroys the
            // half-built texture and rethrows, leaving the previous one in place.
            texture.SetPixels32(image);texture.Apply(false,true);
        } catch {
            if(texture!=null)Destroy(texture);throw;
        }
        Texture2D old=owned;owned=texture;size=new Vector2Int(width,height);
        previousText=text;previousWidth=width;previousScale=scale;previousColor=color;
        // The old texture is destroyed only after Present points the image at the new one.
        previousCentered=centered;Present();if(old!=null)Destroy(old);return size;
    }
    void Present() {target.texture=owned;target.color=Color.white;target.uvRect=new Rect(0,0,1,1);target.enabled=true;}
    static bool Same(Color32 a,Color32 b) {return a.r==b.r&&a.g==b.g&&a.b==b.b&&a.a==b.a;}
    /// <summary>
    /// Rounded product on a 0–255 scale, e.g. 200 and 100 give (20000+127)/255 = 78.
    /// </summary>
    static byte Multiply(byte a,byte b) {return (byte)((a*b+127)/255);}
    static int Glyph(char c) {
        int index=MinecraftFontData.Chars.IndexOf(c);
        // Characters missing from the font draw as '?'.
        return index>=0?index:MinecraftFontData.Chars.IndexOf('?');
    }
    static int Measure(string text) {int width=0;foreach(char c in text)width+=MinecraftFontData.Advance[Glyph(c)];return width;}
    /// <summary>
    /// Greedy wrap per paragraph: breaks after the last space that fits, or mid-word when none
    /// does, and drops spaces at the break. E.g. width 50 and 6-pixel glyphs turn "aaa bbb ccc"
    /// into "aaa bbb" and "ccc".
    /// </summary>
    static List<string> Wrap(string text,int width,int scale) {
        List<string> result=new List<string>();
        foreach(string paragraph in text.Split('\n')) {
            if(paragraph.Length==0){result.Add("");continue;}
            int start=0;
            while(start<paragraph.Length) {
                int end=start,space=-1,current=0;
                for(;end<paragraph.Length;end++) {
                    int glyphWidth=MinecraftFontData.Advance[Glyph(paragraph[end])]*scale;
                    if(current+glyphWidth>width)break;
                    current+=glyphWidth;if(paragraph[end]==' ')space=end;
                }
                // A glyph wider than the whole width would never advance, so it throws.
                if(end==start)throw new ArgumentException("Text width must fit one complete glyph at the requested pixel scale.","maxPixelWidth");
                if(end==paragraph.Length){result.Add(paragraph.Substring(start));break;}
                if(space>start) {
                    result.Add(paragraph.Substring(start,space-start));start=space+1;
                    while(start<paragraph.Length&&paragraph[start]==' ')start++;
                } else {
                    result.Add(paragraph.Substring(start,end-start));start=end;
                    while(start<paragraph.Length&&paragraph[start]==' ')start++;
                }
            }
        }
        return result;
    }
    void Release() {
        if(owned!=null) {
            // The image is only cleared if it still shows this texture, and resetting previousText
            // forces the next update to redraw.
            if(target!=null&&ReferenceEquals(target.texture,owned)) {target.texture=null;target.enabled=false;}
            Destroy(owned);owned=null;
        }
        previousText=null;size=Vector2Int.zero;
    }
    void OnDestroy() {Release();}
}}
