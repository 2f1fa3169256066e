/*
 * Replaces a game item's template visuals with MineKnuckle models, either in the player's hand or
 * as a dropped pickup. Both entry points first hide every renderer on the host through
 * HideTemplate. They then switch off components that would still animate or light the template,
 * and build the new model under the host.
 */
using UnityEngine;
namespace MineKnuckle {
/// <summary>
/// Every Behaviour except the MineTool itself and a ViewSway directly on the host is disabled. If
/// no "Player" layer exists, the host's own layer is used. The built models are stored on the
/// MineTool. Here, only the pickaxe and block models are toggled; the block shows only when no
/// pickaxe, flint, food or resource flag is set.
/// </summary>
internal static class ToolModel{internal static void ReplaceHand(MineTool hand){var host=hand.gameObject;HideTemplate(host);foreach(var s in host.GetComponentsInChildren<Hand_SpriteController>(true))Object.DestroyImmediate(s);foreach(var r in host.GetComponentsInChildren<SpriteRenderer>(true))Object.DestroyImmediate(r);foreach(var b in host.GetComponentsInChildren<Behaviour>(true)){if(b==hand)continue;if(b is ViewSway&&b.gameObject==host)continue;b.enabled=false;}var layer=LayerMask.NameToLayer("Player");if(layer<0)layer=host.layer;var p=new GameObject("MineKnuckle held model");p.layer=layer;p.transform.SetParent(host.transform,false);hand.modelRoot=p.transform;hand.cubeModel=BlockAssets.Visual(p.transform,"Block",(BlockKind)hand.blockType,layer);hand.cubeModel.transform.localScale=Vector3.one*.24f;hand.pickModel=ToolAssets.PickaxeVisual(p.transform,layer,hand.Tool,ToolTiers.Texture(hand.resourceId));hand.pickModel.transform.localScale=Vector3.one*.55f;if(hand.isFlint)hand.flintModel=FireAssets.FlintVisual(p.transform,layer);if(hand.isFood||hand.isResource)hand.foodModel=FoodAssets.Visual(p.transform,layer,hand.resourceId);hand.pickModel.SetActive(hand.isPickaxe);hand.cubeModel.SetActive(!hand.isPickaxe&&!hand.isFlint&&!hand.isFood&&!hand.isResource);hand.anim=null;}
/// <summary>
/// Food or resource ids take priority over the pickaxe and flint flags when choosing the visual,
/// but scale and collider still follow the pickaxe flag. A pickaxe gets .42 and a .35×.35×.1
/// collider, a redstone torch .6, and anything else .25 with a .26 cube. Every visual except
/// pickaxe and flint gets a NativeStackSpin resting at the collider center.
/// </summary>
internal static void ReplaceWorld(GameObject host,bool pickaxe,BlockKind kind,bool flint=false,ToolKind tool=ToolKind.Pickaxe,bool food=false,string itemId=null){HideTemplate(host);foreach(var a in host.GetComponentsInChildren<Animator>(true))a.enabled=false;foreach(var l in host.GetComponentsInChildren<Light>(true))l.enabled=false;foreach(var lamp in host.GetComponentsInChildren<CL_Lamp>(true))lamp.gameObject.SetActive(false);var v=food||ResourceItems.Contains(itemId)?FoodAssets.Visual(host.transform,host.layer,itemId):pickaxe?ToolAssets.PickaxeVisual(host.transform,host.layer,tool,ToolTiers.Texture(itemId)):flint?FireAssets.FlintVisual(host.transform,host.layer):BlockAssets.Visual(host.transform,"Block stack",kind,host.layer);var col=host.GetComponent<BoxCollider>();v.transform.localPosition=col!=null?col.center:Vector3.zero;v.transform.localScale=Vector3.one*(pickaxe?.42f:kind==BlockKind.RedstoneTorch?.6f:.25f);if(col!=null)col.size=pickaxe?new Vector3(.35f,.35f,.1f):Vector3.one*.26f;if(!pickaxe&&!flint){var spin=v.AddComponent<NativeStackSpin>();spin.owner=host.GetComponent<Item_Object>();spin.rest=v.transform.localPosition;}}
/// <summary>
/// Covers inactive children too, and sets both forceRenderingOff and enabled.
/// </summary>
static void HideTemplate(GameObject host){foreach(var r in host.GetComponentsInChildren<Renderer>(true)){r.forceRenderingOff=true;r.enabled=false;}}
}}
