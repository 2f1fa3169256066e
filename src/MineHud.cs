/*
 * Draws a block-game style hotbar HUD with immediate-mode GUI: the hotbar frame plus a separate
 * two-cell side slot, the selection highlight, item icons, rows of hearts and food, an XP bar with
 * the level, and optional centred text while a tool is held. Draw builds its styles on the first
 * call, then scales everything through GUI.matrix. It saves GUI.matrix, color and depth, and a
 * finally block puts them back even if drawing throws.
 */
using UnityEngine;
using UnityEngine.Sprites;
namespace MineKnuckle{internal sealed class MineHud{GUIStyle title,small,corner;
/// <summary>
/// Scale is Screen.height/900 clamped to 0.65–2.2, then capped by width/430 so the bar fits. At
/// 1920x1080 the scale is 1.2, the virtual screen is 1600x900, barX is round((1600-462)/2)=569 and
/// barY is round(839.6)=840; 462 is the 400.4 bar plus the 13.2 gap plus the 48.4 side slot.
/// </summary>
internal void Draw(HotbarSlot[]slots,bool holdingTool,string reason,int selected,int health=20,int hunger=20,bool hurt=false,HudVitals vitals=null,bool poisoned=false,bool regenerating=false){if(title==null){title=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=15,fontStyle=FontStyle.Bold};title.normal.textColor=Color.white;small=new GUIStyle(title){fontSize=11,fontStyle=FontStyle.Normal};corner=new GUIStyle(small){alignment=TextAnchor.UpperLeft,fontSize=10};title.padding=small.padding=corner.padding=new RectOffset();title.clipping=small.clipping=corner.clipping=TextClipping.Overflow;}Matrix4x4 old=GUI.matrix;Color oldColor=GUI.color;int oldDepth=GUI.depth;try{float scale=Mathf.Clamp(Screen.height/900f,0.65f,2.2f);scale=Mathf.Min(scale,Screen.width/430f);GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(scale,scale,1));GUI.color=Color.white;GUI.depth=-20;float w=Screen.width/scale,h=Screen.height/scale;float barX=Mathf.Round((w-400.4f-61.6f)*.5f),barY=Mathf.Round(h-48.4f-12f);
// The side slot reuses the hotbar texture's leftmost and rightmost 22 of its 364 texels, so its
// edges match the main bar.
SpriteTexture(new Rect(barX,barY,400.4f,48.4f),"hud_hotbar");float right=barX+400.4f+13.2f;var side=MinecraftAssets.Texture("hud_hotbar");GUI.DrawTextureWithTexCoords(new Rect(right,barY,24.2f,48.4f),side,new Rect(0,0,22f/364f,1),true);GUI.DrawTextureWithTexCoords(new Rect(right+24.2f,barY,24.2f,48.4f),side,new Rect(342f/364f,0,22f/364f,1),true);
MinecraftUi.Text(new Rect(right,barY-13,48.4f,10),"0",1,true);
// These two checks are independent. EmptyHand highlights the side slot, and an index inside
// capacity highlights that slot at a 44-unit stride.
if(selected==InventoryHotbar.EmptyHand)SpriteTexture(new Rect(right-2.2f,barY-2.2f,52.8f,50.6f),"hud_hotbar_selection");if(selected>=0&&selected<InventoryHotbar.Capacity)SpriteTexture(new Rect(barX-2.2f+selected*44f,barY-2.2f,52.8f,50.6f),"hud_hotbar_selection");
// A null or short slots array still draws every slot position; the missing entries are passed as
// null, and DrawSlot skips them.
for(int i=0;i<InventoryHotbar.Capacity;i++){HotbarSlot item=slots!=null&&i<slots.Length?slots[i]:null;DrawSlot(new Rect(barX+2.2f+i*44f,barY+2.2f,44,44),item);}DrawStats(barX,barY,health,hunger,hurt,vitals,poisoned,regenerating);
if(holdingTool)Shadow(new Rect(barX-30,barY-61,460.4f,22),reason??"",title);}finally{GUI.matrix=old;GUI.color=oldColor;GUI.depth=oldDepth;}}
static void DrawStats(float x,float y,int health,int hunger,bool hurt,HudVitals vitals,bool poisoned,bool regenerating){bool hungering=MineKnucklePlugin.Instance!=null&&MineKnucklePlugin.Instance.Survival.FoodHungerSeconds>0f;
// Ten icons of two points each. The food row runs right to left through (9-i), and the bob offsets
// are doubled into GUI units.
for(int i=0;i<10;i++){Rect heart=new Rect(x+4+i*17.5f,y-34,18,18),food=new Rect(x+224.5f+(9-i)*17.5f,y-34,18,18);if(vitals!=null){heart.y+=(vitals.HeartOffsets[i]+HudPotionVisuals.RegenerationOffset(i,vitals.TickCount,regenerating))*2;food.y+=vitals.FoodOffsets[i]*2;}
SpriteTexture(heart,hurt?"hud_heart_container_blinking":"hud_heart_container");
// When hurt, a ghost heart from the lagging DisplayHealth is drawn under the current one. For
// health 7, i=3 leaves 1, which is a half heart, and i=4 leaves -1, so no heart is drawn.
SpriteTexture(food,hungering?"hud_food_empty_hunger":"hud_food_empty");int remainingHealth=(vitals==null?health:vitals.DisplayHealth)-i*2;if(hurt&&remainingHealth>0)SpriteTexture(heart,HudPotionVisuals.Heart(poisoned,remainingHealth<2,true));
// Hunger uses the same two-points-per-icon rule; hunger 7 gives three full icons and one half.
int remaining=health-i*2,hungry=hunger-i*2;if(remaining>0)SpriteTexture(heart,HudPotionVisuals.Heart(poisoned,remaining<2,false));if(hungry>0)SpriteTexture(food,"hud_food_"+(hungry>=2?"full":"half")+(hungering?"_hunger":""));}
// Both the bar width and its u range are multiplied by fraction, so the progress texture is
// cropped rather than squashed.
Rect xp=new Rect(x+4,y-12,396,10);SpriteTexture(xp,"hud_xp_background");float fraction=MinecraftExperience.Fraction;GUI.DrawTextureWithTexCoords(new Rect(xp.x,xp.y,xp.width*fraction,xp.height),MinecraftAssets.Texture("hud_xp_progress"),new Rect(0,0,fraction,1),true);PixelNumbers.DrawCentered(new Rect(xp.x,y-35,xp.width,18),MinecraftExperience.Level,new Color(.5f,1,.125f));}
static void SpriteTexture(Rect area,string name){GUI.DrawTextureWithTexCoords(area,MinecraftAssets.Texture(name),new Rect(0,0,1,1),true);}
/// <summary>
/// The pickup stretch pivots at the icon's horizontal centre, three quarters of the way down. It is
/// multiplied onto the HUD scale matrix and restored right after the icon is drawn.
/// </summary>
void DrawSlot(Rect rect,HotbarSlot slot){if(slot==null)return;Rect icon=new Rect(rect.x+5,rect.y+5,34,34);float stretchX,stretchY;HotbarPickupMotion.Scale(Time.time-slot.PickupAt,out stretchX,out stretchY);Matrix4x4 oldMatrix=GUI.matrix;Vector3 pivot=new Vector3(icon.x+icon.width*.5f,icon.y+icon.height*.75f,0);GUI.matrix=oldMatrix*Matrix4x4.TRS(pivot,Quaternion.identity,new Vector3(stretchX,stretchY,1))*Matrix4x4.Translate(pivot*-1f);
// With no preview or sprite, the slot shows up to three upper-cased letters of the name, or "?"
// when the name is empty.
if(slot.Preview!=null)GUI.DrawTexture(icon,slot.Preview,ScaleMode.ScaleToFit,true);else if(!DrawIcon(icon,slot.Icon)){string t=string.IsNullOrEmpty(slot.Name)?"?":slot.Name;Shadow(icon,t.Substring(0,Mathf.Min(3,t.Length)).ToUpperInvariant(),small);}
GUI.matrix=oldMatrix;
// Held items show a small L/R marker; unset slots are plain.
if((slot.HandMask&3)!=0)Shadow(new Rect(rect.x+4,rect.y+2,24,14),slot.HandMask==1?"L":slot.HandMask==2?"R":"L/R",corner);
// The count is drawn only for items the catalog treats as stackable.
if(slot.Item!=null&&ItemCatalog.IsStack(slot.Item.prefabName))PixelNumbers.Draw(new Rect(rect.x+3,rect.y+24,38,18),slot.Count);}
/// <summary>
/// Fits the sprite's atlas outer UVs into the area while keeping its aspect ratio. A 32x16 sprite
/// in a 34-unit box becomes 34x17, offset 8.5 units down.
/// </summary>
static bool DrawIcon(Rect area,Sprite sprite){if(sprite==null||sprite.texture==null)return false;Vector4 uv=DataUtility.GetOuterUV(sprite);float aspect=sprite.rect.width/Mathf.Max(1f,sprite.rect.height),width=area.width,height=area.height;if(aspect>1)height/=aspect;else width*=aspect;Rect quad=new Rect(area.x+(area.width-width)*.5f,area.y+(area.height-height)*.5f,width,height),source=new Rect(uv.x,uv.y,uv.z-uv.x,uv.w-uv.y);
// Packed flips are undone by moving the source origin to the far edge and negating the width or
// height.
if(sprite.packed){if(sprite.packingRotation==SpritePackingRotation.FlipHorizontal||sprite.packingRotation==SpritePackingRotation.Rotate180){source.x+=source.width;source.width=-source.width;}
if(sprite.packingRotation==SpritePackingRotation.FlipVertical||sprite.packingRotation==SpritePackingRotation.Rotate180){source.y+=source.height;source.height=-source.height;}}
GUI.DrawTextureWithTexCoords(quad,sprite.texture,source,true);return true;}
/// <summary>
/// The style's font size over 8 becomes the text scale (15 gives 1.875), and only MiddleCenter
/// styles are drawn centred.
/// </summary>
static void Shadow(Rect r,string text,GUIStyle style){MinecraftUi.Text(r,text,style.fontSize/8f,style.alignment==TextAnchor.MiddleCenter);}}}
