/*
 * Draws a starter kit as a hotbar strip of item icons with stack counts, and remembers which slot
 * is under the mouse for a tooltip. Call BeginFrame, then Draw, then DrawTooltip each frame:
 * BeginFrame clears the hovered label, Draw sets it and DrawTooltip renders it near the cursor.
 * The instance owns an InventoryModels that renders block previews and releases it in Dispose.
 */
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class KitPreview:System.IDisposable
    {
        private readonly InventoryModels models=new InventoryModels();
        private string hovered;

        internal void BeginFrame(){hovered=null;}

        /// <summary>
        /// Wood and Stone pool items get a pool name, others their catalog name or the raw id if
        /// unknown, followed by the count, such as "×3".
        /// </summary>
        internal static string Label(KitItem item)
        {
            LoadoutEntry entry=LoadoutCatalog.Find(item.Id);
            return ModText.Get(item.Pool==KitPool.Wood?"Случайная древесина":item.Pool==KitPool.Stone?"Случайный камень":entry==null?item.Id:entry.Name)+" ×"+item.Count;
        }

        internal void Draw(Rect area,StarterKit kit,double time)
        {
            MinecraftUi.Sprite(area,"hud_hotbar");
            // Scale relative to the 182-wide hotbar sprite, with slots every 20 units from 3; an
            // area 364 wide gives scale 2 and puts slot 2 at x+86.
            float scale=area.width/182f;
            for(int index=0;index<kit.Items.Length;index++)
            {
                // Icons come from the preview item for this index and time, while the hover label
                // uses the kit's own entry, so pool entries keep their pool label.
                KitItem item=StarterKits.Preview(kit.Items[index],index,time);
                Texture texture;
                BlockKind kind;
                // Block kinds are checked first: torches use a flat texture and other blocks a
                // rendered preview. Named ids follow, then resource items, and any other id falls
                // back to cooked_beef.
                if(ItemCatalog.TryKind(item.Id,out kind))
                    texture=BlockPalette.IsTorch(kind)?MinecraftAssets.Texture(kind==BlockKind.Torch?"torch":"redstone_torch"):models.BlockPreview(kind);
                else if(item.Id=="WK_MineKnuckleMace"||item.Id=="WK_MineKnuckleWindCharge")texture=MinecraftAssets.Texture(item.Id=="WK_MineKnuckleMace"?"mace":"wind_charge");
                else if(item.Id=="WK_MineKnuckleTrident")texture=TridentAssets.IconTexture();
                else if(item.Id=="WK_MineKnuckleShield")texture=MinecraftAssets.Texture("shield_base_nopattern");
                else if(ResourceItems.Contains(item.Id))texture=MinecraftAssets.Texture(ResourceItems.Find(item.Id).Texture);
                else texture=MinecraftAssets.Texture(item.Id=="WK_MineKnuckleDiamondPickaxe"?"diamond_pickaxe":item.Id=="WK_MineKnuckleDiamondAxe"?"diamond_axe":item.Id=="WK_MineKnuckleDiamondSword"?"diamond_sword":item.Id=="WK_MineKnuckleFlintAndSteel"?"flint_and_steel":item.Id=="WK_MineKnuckleTorch"?"torch":item.Id=="WK_MineKnuckleEnderPearl"?"ender_pearl":item.Id=="WK_MineKnuckleArrow"?"arrow":item.Id=="WK_MineKnuckleBow"?"bow":"cooked_beef");
                float x=area.x+(3+index*20)*scale,y=area.y+3*scale;
                // The hover area is 20x20 units, starting one unit above and left of the 16x16
                // icon.
                Rect slot=new Rect(x-scale,y-scale,20*scale,20*scale);
                if(slot.Contains(Event.current.mousePosition))hovered=Label(kit.Items[index]);
                if(texture!=null)
                {
                    if(item.Id=="WK_MineKnuckleShield")
                    {
                        // The shield draws a 12x22 pixel region of its texture at 16 units high,
                        // so its width is 16*12/22 ≈ 8.7 units times scale, centered in the cell.
                        Texture2D shield=(Texture2D)texture;
                        const float shieldHeight=16f,sourceWidth=12f,sourceHeight=22f;
                        float width=shieldHeight*sourceWidth/sourceHeight*scale;
                        GUI.DrawTextureWithTexCoords(new Rect(x+(16*scale-width)/2f,y,width,16*scale),shield,new Rect(1f/shield.width,41f/shield.height,12f/shield.width,22f/shield.height),true);
                    }
                    else GUI.DrawTexture(new Rect(x,y,16*scale,16*scale),texture,ScaleMode.ScaleToFit,true);
                }
                // Counts are shown only above 1 and are right-aligned to x+18*scale.
                if(item.Count>1)
                {
                    string count=item.Count.ToString();
                    MinecraftUi.Text(new Rect(x+18*scale-MinecraftUi.TextWidth(count,scale),y+10*scale,24*scale,8*scale),count,scale,false);
                }
            }
        }

        internal void DrawTooltip(float screenWidth,float screenHeight)
        {
            if(string.IsNullOrEmpty(hovered))return;
            // The tooltip is the text width plus 12 padding, capped at the screen width minus 8,
            // placed 10 right of and 26 above the cursor, then clamped 4 units inside the screen.
            float width=Mathf.Min(screenWidth-8f,MinecraftUi.TextWidth(hovered,1f)+12f),height=22f;
            float x=Event.current.mousePosition.x+10f,y=Event.current.mousePosition.y-26f;
            x=Mathf.Clamp(x,4f,screenWidth-width-4f);y=Mathf.Clamp(y,4f,screenHeight-height-4f);
            // A dark fill with a one-pixel inner border: lighter on top, darker at the bottom, mid
            // tone on the sides.
            MinecraftUi.Fill(new Rect(x,y,width,height),new Color(.06f,.01f,.10f,.97f));
            MinecraftUi.Fill(new Rect(x+1,y+1,width-2,1),new Color(.35f,.13f,.65f));
            MinecraftUi.Fill(new Rect(x+1,y+height-2,width-2,1),new Color(.18f,.05f,.33f));
            MinecraftUi.Fill(new Rect(x+1,y+1,1,height-2),new Color(.26f,.09f,.48f));
            MinecraftUi.Fill(new Rect(x+width-2,y+1,1,height-2),new Color(.26f,.09f,.48f));
            MinecraftUi.Text(new Rect(x+6,y+5,width-12,12),hovered,1,false);
        }

        public void Dispose(){models.Dispose();}
    }
}
