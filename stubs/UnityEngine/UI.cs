// Stand-in for the Unity engine's UI: RectTransform and its utility, Canvas, CanvasGroup, and UnityEngine.UI
// (graphics, images, text, selectables, buttons, navigation, vertex helper). They hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // A root screen-space canvas is placed as the engine places it before drawing: an overlay canvas spans the screen
    // in world units equal to pixels (centre at half the screen size); a camera canvas stands planeDistance in front of
    // its camera, scaled to fill the view.
    public sealed class Canvas : Behaviour
    {
        static readonly List<Canvas> live = new List<Canvas>();
        RenderMode mode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        /// <summary>
        /// Setting these fields, or worldCamera, does not move the canvas by itself. It is placed
        /// again only when renderMode is set, PlaceAll runs or a screen point is converted, while
        /// Unity updates a root canvas every frame.
        /// </summary>
        public float scaleFactor = 1f, planeDistance = 100f;

        public Canvas() { live.Add(this); }
        public RenderMode renderMode { get => mode; set { mode = value; Place(); } }
        internal bool isRoot { get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>(true) == null; } }
        /// <summary>
        /// A camera canvas with no camera is not screen sized here, so it keeps its own rect and is
        /// never placed; Unity instead treats such a canvas as an overlay canvas.
        /// </summary>
        internal bool screenSized => isRoot && (mode == RenderMode.ScreenSpaceOverlay || mode == RenderMode.ScreenSpaceCamera && worldCamera != null);
        internal Canvas rootCanvas { get { var c = this; for (var p = transform.parent; p != null; p = p.parent) { var o = p.GetComponent<Canvas>(); if (o != null) c = o; } return c; } }

        internal void Place()
        {
            if (gameObject == null || !screenSized) return;
            var t = transform;
            if (mode == RenderMode.ScreenSpaceOverlay)
            {
                t.SetPositionAndRotation(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f), Quaternion.identity);
                t.localScale = Vector3.one * scaleFactor;
                return;
            }
            var cam = worldCamera.transform;
            float viewHeight = worldCamera.orthographic ? 2f * worldCamera.orthographicSize : 2f * planeDistance * Mathf.Tan(worldCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            t.SetPositionAndRotation(cam.position + cam.forward * planeDistance, cam.rotation);
            t.localScale = Vector3.one * (viewHeight / Math.Max(1f, Screen.height / scaleFactor));
        }
        internal static void PlaceAll()
        {
            live.RemoveAll(c => c.destroyed);
            foreach (var c in live) c.Place();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true, blocksRaycasts = true;
    }

    // The rect follows the engine's layout: size = sizeDelta + parent size * (anchorMax - anchorMin), and the pivot
    // sits at anchoredPosition from the anchors' reference point, which is the local position.
    public class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);

        Vector2 ParentSize => (parent as RectTransform)?.rect.size ?? Vector2.zero;
        Vector2 AnchorReference
        {
            get
            {
                if (!(parent is RectTransform p)) return Vector2.zero;
                var r = p.rect;
                var a = aMin + Vector2.Scale(aMax - aMin, piv);
                return r.min + Vector2.Scale(r.size, a);
            }
        }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference;
            set { var r = AnchorReference; localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }
        public Vector2 anchorMin { get => aMin; set { var a = anchoredPosition; aMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => aMax; set { var a = anchoredPosition; aMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => piv; set { var a = anchoredPosition; piv = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, piv);
            set { var d = value - offsetMin; size -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - piv);
            set { var d = value - offsetMax; size += d; anchoredPosition += Vector2.Scale(d, piv); }
        }

        // A root screen-space canvas spans the screen (divided by its scale factor).
        public Rect rect
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                var s = canvas != null && canvas.screenSized
                    ? new Vector2(Screen.width, Screen.height) / canvas.scaleFactor
                    : size + Vector2.Scale(ParentSize, aMax - aMin);
                return new Rect(-Vector2.Scale(s, piv), s);
            }
        }

    }

    public static class RectTransformUtility
    {
        // With no camera, world units are screen pixels (an overlay canvas); with one, the point is cast onto the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world;
            rect.GetComponentInParent<Canvas>(true)?.rootCanvas.Place();
            if (cam == null) world = screenPoint;
            else
            {
                var ray = cam.ScreenPointToRay(screenPoint);
                var plane = new Plane(rect.rotation * Vector3.back, rect.position);
                if (!plane.Raycast(ray, out float distance)) return false;
                world = ray.GetPoint(distance);
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f), pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f), disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
            colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class VertexHelper
    {
        internal readonly List<Vector3> positions = new List<Vector3>();
        internal readonly List<Color32> colors = new List<Color32>();
        internal readonly List<Vector2> uvs = new List<Vector2>();
        internal readonly List<int> indices = new List<int>();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { positions.Add(position); colors.Add(color); uvs.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            if (idx0 >= positions.Count || idx1 >= positions.Count || idx2 >= positions.Count || idx0 < 0 || idx1 < 0 || idx2 < 0) throw new ArgumentOutOfRangeException("Triangle index out of range");
            indices.Add(idx0); indices.Add(idx1); indices.Add(idx2);
        }
    }

    // The mesh is rebuilt through OnPopulateMesh whenever the vertices are dirtied, as the canvas would before drawing.
    public abstract class Graphic : UIBehaviour
    {
        internal readonly VertexHelper vertices = new VertexHelper();
        /// <summary>
        /// This is a plain field, so changing the colour does not rebuild the mesh as Unity's color
        /// setter does; call SetVerticesDirty afterwards.
        /// </summary>
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public virtual Texture mainTexture => Texture2D.whiteTexture;

        protected override void OnEnable() => SetVerticesDirty();
        public virtual void SetVerticesDirty()
        {
            if (!isActiveAndEnabled || rectTransform == null) return;
            try { OnPopulateMesh(vertices); }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// The sprite is only held: Image keeps the base white texture and plain quad, while
        /// Unity's Image samples and draws its sprite.
        /// </summary>
        public Sprite sprite;
    }

    public class RawImage : MaskableGraphic
    {
        /// <summary>
        /// Neither field is used: the mesh keeps full 0 to 1 UVs and mainTexture stays white,
        /// unlike Unity's RawImage.
        /// </summary>
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        /// <summary>
        /// No glyphs are built; the mesh is the base quad whatever the text holds.
        /// </summary>
        public string text = "";
        public int fontSize = 14, resizeTextMinSize = 10, resizeTextMaxSize = 40;
        public bool resizeTextForBestFit;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public Navigation navigation = Navigation.defaultNavigation;
        public Transition transition = Transition.ColorTint;
        /// <summary>
        /// These are stored only: no tint or sprite swap is ever applied to targetGraphic, unlike
        /// Unity, which fades it between these colours.
        /// </summary>
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;

        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        // An enabled CanvasGroup on this object or a parent that is not interactable blocks it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        /// <summary>
        /// Submit only invokes onClick; Unity's button also plays its pressed transition.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public static class LayoutRebuilder
    {
        // No layout groups are laid out here, so marking has nothing to rebuild.
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
