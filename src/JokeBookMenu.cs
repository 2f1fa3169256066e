/*
 * Shows a paged, scaled book reader as a modal IMGUI overlay when the player left-clicks while
 * holding the book item in either hand. TryOpen begins a pause, sets the shared
 * MinecraftUi.ModalActive flag and wraps the localized text into pages. Tick must run every frame
 * to close the book on death, a player change, a lost pause, a disabled mod or Escape, and to keep
 * the cursor free. Draw renders the book and handles the page arrows and the close button. Close
 * undoes the modal flag, the pause and any captured arrow, then briefly freezes player input. All
 * state is static, so only one book can be open at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class JokeBookMenu
    {
        private static ENT_Player owner;
        private static int page;
        /// <summary>
        /// Frame on which the book opened; Escape and arrow presses are accepted only on later
        /// frames.
        /// </summary>
        private static int openedFrame;
        /// <summary>
        /// IMGUI control id of the arrow currently holding hotControl, so Close can release it; 0
        /// means none.
        /// </summary>
        private static int heldArrow;
        private static readonly LoadoutPause pause=new LoadoutPause();
        private static readonly List<List<string>> pages=new List<List<string>>();
        /// <summary>
        /// Screen size and language captured by the last Rebuild; Draw compares them to detect a
        /// change.
        /// </summary>
        private static int width;
        private static int height;
        private static int fontPixels;
        private static bool language;
        internal static bool Open{get;private set;}

        private static float Scale()
        {
            // Fits a 330x390 logical layout to the screen, clamped to 0.6–3; at 1920x1080 this is
            // min(5.82, 2.77) = 2.77.
            return Mathf.Clamp(Mathf.Min(Screen.width/330f,Screen.height/390f),0.6f,3f);
        }

        internal static bool TryOpen(ENT_Player player)
        {
            // An open book counts as success so the caller treats the click as handled.
            if(Open)return true;
            if(!MineKnucklePlugin.GameplayReady()||player==null||player.dead||!Input.GetMouseButtonDown(0))return false;
            bool held=false;
            for(int hand=0;hand<2;hand++)
            {
                Item item=ItemTransfer.Held(hand);
                if(item!=null&&item.prefabName=="WK_MineKnuckleBook")held=true;
            }
            // If any check fails here, owner, page and the modal flag stay unchanged.
            if(!held||MinecraftUi.ModalActive||!pause.Begin(true))return false;
            owner=player;Open=true;MinecraftUi.ModalActive=true;
            openedFrame=Time.frameCount;page=0;Rebuild();
            return true;
        }

        private static void Rebuild()
        {
            language=ModText.Russian;width=Screen.width;height=Screen.height;
            float scale=Scale();
            // Body text size in font pixels, at least 1; scale 2.77 gives round(3.19) = 3.
            fontPixels=Math.Max(1,(int)Math.Round(1.15f*scale));
            pages.Clear();
            foreach(string paragraph in(language?JokeBookContent.Ru:JokeBookContent.En))
            {
                List<string> lines=JokeBookContent.Wrap(paragraph,198f*scale,s=>MinecraftUi.TextWidth(s,fontPixels));
                // Each paragraph starts a new page, and long ones split into pages of 19 lines, so
                // 45 lines give pages of 19, 19 and 7.
                for(int index=0;index<lines.Count;index+=19)
                    pages.Add(lines.GetRange(index,Mathf.Min(19,lines.Count-index)));
            }
            page=Mathf.Clamp(page,0,pages.Count-1);
        }

        internal static void Tick()
        {
            if(!Open)return;
            // Any of these conditions closes the book, which also ends the pause and clears the
            // modal flag.
            if(owner==null||owner.dead||owner!=ENT_Player.GetPlayer()||!pause.Valid||!MineKnucklePlugin.Instance.ModEnabled){Close();return;}
            if(Time.frameCount>openedFrame&&Input.GetKeyDown(KeyCode.Escape)){Close();return;}
            // Reapplied on every tick so the cursor stays unlocked and visible while the book is
            // open.
            Cursor.lockState=CursorLockMode.None;
            Cursor.visible=true;
        }

        internal static void Close()
        {
            if(!Open)return;
            Open=false;MinecraftUi.ModalActive=false;pause.Dispose();
            // Releases an arrow that was pressed but never released, so IMGUI stops capturing the
            // mouse for it.
            if(heldArrow!=0&&GUIUtility.hotControl==heldArrow)GUIUtility.hotControl=0;
            heldArrow=0;
            // Input stays frozen for 0.15 seconds after closing, so the click or key that closed
            // the book does not reach gameplay.
            if(owner!=null&&!owner.dead)owner.FreezeInputForTime(0.15f);
            owner=null;
        }

        internal static void Draw()
        {
            if(!Open)return;
            // Re-wraps the pages before drawing if the language or screen size changed since the
            // last layout.
            if(language!=ModText.Russian||width!=Screen.width||height!=Screen.height)Rebuild();
            // GUI matrix, color and depth are saved here and restored in the finally block, so
            // later GUI drawing is unaffected.
            Matrix4x4 oldMatrix=GUI.matrix;
            Color oldColor=GUI.color;
            int oldDepth=GUI.depth;
            try
            {
            float scale=Scale();
            GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,Vector3.one*scale);GUI.color=Color.white;GUI.depth=-30;
            float logicalWidth=Screen.width/scale,logicalHeight=Screen.height/scale;
            // Centers a 260x340 logical block: the 316-high book plus the close button below it.
            float x=(logicalWidth-260f)*.5f,y=(logicalHeight-340f)*.5f;
            MinecraftUi.Fill(new Rect(0,0,logicalWidth,logicalHeight),new Color(0,0,0,.65f));
            GUI.DrawTextureWithTexCoords(new Rect(x,y,260f,316f),MinecraftAssets.Texture("book_open"),new Rect(0.078125f,0.296875f,0.5703125f,0.703125f),true);
            MinecraftUi.PlainText(new Rect(x+30,y+19,200f,12),(page+1)+" / "+pages.Count,Math.Max(1,(int)Math.Round(scale)),true,new Color(.35f,.28f,.20f),scale);
            for(int line=0;line<pages[page].Count;line++)MinecraftUi.PlainText(new Rect(x+32,y+39f+line*12.5f,198f,12.5f),pages[page][line],fontPixels,false,new Color(.14f,.10f,.08f),scale);
            // Each arrow is enabled only when a page exists in its direction, which keeps page in
            // range.
            if(Arrow(new Rect(x+32,y+283f,28f,17f),"book_previous",page>0,scale))page--;
            if(Arrow(new Rect(x+200f,y+283f,28f,17f),"book_next",page+1<pages.Count,scale))page++;
            if(MinecraftUi.Button(new Rect(x+40,y+322f,180f,24),language?"Закрыть книгу":"Close book"))Close();
            MinecraftUi.LanguageButton(new Rect(logicalWidth-64,8,56,22));
            }
            finally{GUI.matrix=oldMatrix;GUI.color=oldColor;GUI.depth=oldDepth;}
        }

        /// <summary>
        /// Draws an arrow button that reports a click only when the left button is released over it
        /// after being pressed on it.
        /// </summary>
        private static bool Arrow(Rect area,string texture,bool available,float scale)
        {
            // The id is hashed from the texture name, so the two arrows get different ids.
            int id=GUIUtility.GetControlID(texture.GetHashCode(),FocusType.Passive,area);
            Event current=Event.current;
            bool enabled=available&&GUI.enabled&&Time.frameCount>openedFrame;
            bool hovered=area.Contains(current.mousePosition);
            bool clicked=false;
            switch(current.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if(enabled&&hovered&&current.button==0){GUIUtility.hotControl=heldArrow=id;current.Use();}
                    break;
                case EventType.MouseUp:
                    // A release elsewhere, or while disabled, still drops capture but is not a
                    // click.
                    if(GUIUtility.hotControl==id&&current.button==0){clicked=enabled&&hovered;GUIUtility.hotControl=heldArrow=0;current.Use();}
                    break;
                case EventType.MouseDrag:
                    if(GUIUtility.hotControl==id)current.Use();
                    break;
                case EventType.Ignore:
                    if(GUIUtility.hotControl==id)GUIUtility.hotControl=heldArrow=0;
                    break;
                case EventType.MouseMove:
                    break;
            }
            bool pressed=enabled&&GUIUtility.hotControl==id;
            Color oldColor=GUI.color;
            try
            {
            GUI.color=!enabled?new Color(.8f,.8f,.8f,.22f):pressed?new Color(.68f,.53f,.35f):hovered?Color.white:new Color(.72f,.6f,.42f);
            // Snaps the 23x13 sprite to whole screen pixels; scale 2.77 gives a pixel scale of 3,
            // a 69x39 sprite and rounded screen positions that are divided back into logical
            // units.
            float pixelScale=Math.Max(1,(int)Math.Round(scale));
            float width=23f*pixelScale,height=13f*pixelScale;
            // A held arrow under the cursor shifts one screen pixel right and down.
            float inset=pressed&&hovered?1f:0f;
            float pixelX=(float)Math.Round(area.x*scale+(area.width*scale-width)*.5f)+inset;
            float pixelY=(float)Math.Round(area.y*scale+(area.height*scale-height)*.5f)+inset;
            MinecraftUi.Sprite(new Rect(pixelX/scale,pixelY/scale,width/scale,height/scale),texture+(enabled&&(hovered||pressed)?"_highlighted":""));
            }
            finally{GUI.color=oldColor;}
            return clicked;
        }
    }
}
