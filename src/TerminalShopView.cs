/*
 * Builds and runs a fixed-size pixel-art shop panel with three offer cards, a description area, a
 * purchase button and a language toggle inside the adapter's content area. Initialize creates
 * every widget once. Clicks only change the selection or queue a purchase, then call Refresh,
 * which just marks the view dirty. Update scales the panel to fit, carries out a queued purchase
 * one frame later, watches a state string built from session and language values, and calls Draw
 * to repaint all labels when something changed and the tab is selected.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MineKnuckle
{
    internal sealed class TerminalShopView : MonoBehaviour
    {
        private const float Width = 220f;
        private const float Height = 164f;
        /// <summary>
        /// Text textures are rendered at 4 pixels per layout unit, so a 52-unit-wide title is drawn
        /// 208 pixels wide.
        /// </summary>
        private const float Density = 4f;
        private static readonly Color Paper = new Color(.96f, .84f, .55f);
        private static readonly Color Gold = new Color(.78f, .60f, .29f);
        private static readonly Color Muted = new Color(.56f, .43f, .28f);
        private static readonly Color Red = new Color(.96f, .48f, .43f);
        private static readonly Color Ink = new Color(.17f, .08f, .055f);
        private static readonly Color Grey = new Color(.34f, .33f, .31f);
        /// <summary>
        /// These arrays are indexed by offer ordinal 0 to 2, and the code converts between index
        /// and offer by casting (TerminalOffer)i.
        /// </summary>
        private readonly Button[] cards = new Button[3];
        private readonly Image[] borders = new Image[3];
        private readonly RawImage[] titles = new RawImage[3];
        private readonly RawImage[] prices = new RawImage[3];
        private TerminalShopSession session;
        internal MinecraftTerminalAdapter Adapter { get; private set; }
        private RectTransform panel;
        private RawImage heading, subheading, description, buyLabel, languageLabel;
        private Button buy, language;
        private TerminalOffer selected;
        /// <summary>
        /// Null means there is no purchase result to show. Success or Failed replaces the offer
        /// description in Draw until the selection changes or another purchase is queued.
        /// </summary>
        private TerminalPurchaseResult? receipt;
        /// <summary>
        /// pending marks a purchase queued by the button and run in the next Update; dirty starts
        /// true so the first selected frame draws.
        /// </summary>
        private bool initialized, pending, dirty = true;
        /// <summary>
        /// Starts null, so the first state comparison in Update always differs and forces a draw.
        /// </summary>
        private string previousState;

        /// <summary>
        /// Update does nothing until this has run; it builds the whole widget tree under this
        /// component and wires navigation to the adapter's tab button.
        /// </summary>
        internal void Initialize(MinecraftTerminalAdapter adapter, TerminalShopSession owner)
        {
            Adapter = adapter; session = owner;
            panel = Node("Tools & Luck", transform);
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
            panel.pivot = new Vector2(.5f, .5f);
            panel.sizeDelta = new Vector2(Width, Height);
            panel.anchoredPosition = Vector2.zero;
            Box("Frame", panel, new Rect(0, 0, Width, Height), Gold);
            Box("Background", panel, new Rect(1, 1, 218, 162), Ink);
            heading = TextNode("Title", panel, new Rect(5, 3, 177, 9));
            subheading = TextNode("One purchase", panel, new Rect(5, 13, 180, 6));
            language = GreyButton("Language", panel, new Rect(190, 3, 25, 11), out languageLabel);
            language.onClick.AddListener(() => { GameLanguage.Toggle(); Refresh(); });
            for (int i = 0; i < 3; i++)
            {
                // Copied per iteration because the lambda below would otherwise capture the single
                // shared loop variable and see its final value of 3.
                int index = i;
                // Cards sit at x = 7, 81 and 155; each is 58 wide, so the last ends at 213 inside
                // the 220-wide panel.
                Rect rect = new Rect(7 + i * 74, 21, 58, 90);
                Image border = Box("Offer " + i, panel, rect, Muted);
                borders[i] = border;
                // The face is inset one unit, so the border image shows as a one-unit frame whose
                // colour Draw uses to mark the selected card.
                Image face = Box("Card", border.transform, new Rect(1, 1, 56, 88), new Color(.30f, .17f, .11f));
                Button button = face.gameObject.AddComponent<Button>();
                cards[i] = button;
                SetColors(button, face, new Color(.30f, .17f, .11f), new Color(.43f, .27f, .17f), new Color(.23f, .12f, .075f));
                button.onClick.AddListener(() => Select((TerminalOffer)index));
                titles[i] = TextNode("Offer title", border.transform, new Rect(3, 3, 52, 16));
                RawImage art = TextNode("Illustration", border.transform, new Rect(3, 21, 52, 56));
                art.texture = MinecraftAssets.Texture(TerminalShopRules.Art((TerminalOffer)i));
                FitArt(art, new Rect(3, 21, 52, 56));
                prices[i] = TextNode("Price", border.transform, new Rect(2, 81, 54, 6));
            }
            description = TextNode("Description", panel, new Rect(7, 115, 206, 27));
            buy = GreyButton("Purchase", panel, new Rect(38, 145, 144, 16), out buyLabel);
            // Clicking only queues the purchase and clears the old result; Update performs it next
            // frame. Clicks while a purchase is queued, or when the session refuses the selected
            // offer, are ignored.
            buy.onClick.AddListener(() =>
            {
                if (pending || Adapter == null || !Adapter.CanInteract || !session.CanBuy(selected)) return;
                pending = true; receipt = null; Refresh();
            });
            StyleTab();
            Navigation();
            Adapter.RegisterFirstSelect(cards[0]);
            // Set last, since Update returns early until everything is built.
            initialized = true;
            Refresh();
        }

        private void Select(TerminalOffer offer)
        {
            // Selection is frozen while a purchase is queued or interaction is off; a new
            // selection clears the previous receipt.
            if (pending || Adapter == null || !Adapter.CanInteract) return;
            selected = offer;
            receipt = null;
            Refresh();
        }

        /// <summary>
        /// Cards chain left to right, with the first leading left to the adapter's tab button and
        /// the last leading right to the language button; every card goes up to language and down
        /// to purchase.
        /// </summary>
        private void Navigation()
        {
            for (int i = 0; i < cards.Length; i++)
            {
                Navigation navigation = new Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit };
                navigation.selectOnLeft = i > 0 ? (Selectable)cards[i - 1] : Adapter.TabButton;
                navigation.selectOnRight = i < 2 ? (Selectable)cards[i + 1] : language;
                navigation.selectOnUp = language;
                navigation.selectOnDown = buy;
                cards[i].navigation = navigation;
            }
            buy.navigation = new Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit, selectOnUp = cards[0], selectOnLeft = Adapter.TabButton, selectOnRight = language };
            language.navigation = new Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit, selectOnDown = cards[2], selectOnLeft = cards[2] };
        }

        /// <summary>
        /// Existing tab graphics, inactive children included, are disabled and a grey bevelled face
        /// with a white label is drawn over them; nothing happens without a tab button or tab rect.
        /// </summary>
        private void StyleTab()
        {
            if (Adapter.TabButton == null) return;
            RectTransform tab = Adapter.TabRect;
            if (tab == null)
            {
                return;
            }
            foreach (Graphic graphic in tab.GetComponentsInChildren<Graphic>(true)) graphic.enabled = false;
            float width = Mathf.Max(1f, tab.rect.width);
            float height = Mathf.Max(1f, tab.rect.height);
            Image bevel = Box("Minecraft tab bevel", tab, new Rect(0, 0, width, height), new Color(.70f, .69f, .64f));
            Image face = Box("Minecraft tab face", bevel.transform, new Rect(1, 1, width - 2, height - 2), Grey);
            SetColors(Adapter.TabButton, face, Grey, new Color(.51f, .50f, .45f), new Color(.22f, .21f, .20f));
            RawImage label = TextNode("Minecraft label", bevel.transform, new Rect(2, 2, width - 4, height - 4));
            Text(label, "Minecraft", new Rect(2, 2, width - 4, height - 4), 3, Color.white, true);
        }

        /// <summary>
        /// Only marks the view for repaint on the next selected Update, and resets the tab button
        /// image tint to white.
        /// </summary>
        internal void Refresh()
        {
            dirty = true;
            if (Adapter != null && Adapter.TabButton != null && Adapter.TabButton.image != null)
                Adapter.TabButton.image.color = Color.white;
        }

        private void Update()
        {
            if (!initialized || Adapter == null) return;
            Vector2 room = Adapter.ContentRoot.rect.size;
            // Scales down to fit the content root but never above 1: a 110 by 200 area gives
            // min(1, min(0.5, 1.22)) = 0.5. A zero-sized area gives 0 and keeps the previous
            // scale.
            float fit = Mathf.Min(1f, Mathf.Min(room.x / Width, room.y / Height));
            if (fit > 0f) panel.localScale = new Vector3(fit, fit, 1f);
            if (pending)
            {
                // Cleared before buying, so each click makes at most one attempt. If interaction
                // was lost or the tab is no longer selected, the queued purchase is dropped
                // without a receipt.
                pending = false;
                if (Adapter.CanInteract && Adapter.Selected)
                {
                    try
                    {
                        receipt = session.Buy(selected);
                    }
                    catch (Exception error)
                    {
                        // An exception from the session becomes a Failed receipt and is logged
                        // through the plugin when one exists.
                        receipt = TerminalPurchaseResult.Failed;
                        MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
                        if (plugin != null) plugin.Error("terminal purchase", error);
                    }
                }
                dirty = true;
            }
            // While the tab is hidden nothing is drawn; dirty stays set, so the repaint happens
            // once it is selected again.
            if (!Adapter.Selected) return;
            // A change in language, bought flag, interactivity, readiness, either balance or
            // language-button ownership triggers a redraw even without Refresh.
            string state = ModText.Russian + "|" + session.Bought + "|" + Adapter.CanInteract + "|" + session.Ready + "|"
                + session.Balance(TerminalOffer.Tool) + "|" + session.Balance(TerminalOffer.Lucky) + "|" + GameLanguage.OwnsButton;
            if (state != previousState)
            {
                previousState = state;
                dirty = true;
            }
            if (dirty)
            {
                dirty = false;
                Draw();
            }
        }

        private void Draw()
        {
            bool russian = ModText.Russian;
            bool bought = session.Bought;
            bool canInteract = Adapter.CanInteract;
            Text(heading, "Tools & Luck", new Rect(5, 3, 177, 9), 3, Paper);
            Text(subheading, russian ? "Одна награда на терминал" : "One reward per terminal", new Rect(5, 13, 180, 6), 2, Gold);
            language.gameObject.SetActive(GameLanguage.OwnsButton);
            Text(languageLabel, GameLanguage.ButtonLabel, new Rect(2, 2, 21, 7), 2, Color.white, true);
            for (int i = 0; i < 3; i++)
            {
                TerminalOffer offer = (TerminalOffer)i;
                Text(titles[i], TerminalShopRules.Title(offer, russian), new Rect(3, 3, 52, 16), 2, Paper, true);
                // The Lucky offer is priced in bank currency and shown in red; the others are
                // priced in run currency and shown in gold.
                string currency = offer == TerminalOffer.Lucky ? (russian ? "БАНК" : "BANK") : (russian ? "ЗАБЕГ" : "RUN");
                Text(prices[i], session.Cost(offer) + " · " + currency, new Rect(2, 81, 54, 6), 2, offer == TerminalOffer.Lucky ? Red : Gold, true);
                borders[i].color = selected == offer ? Paper : Muted;
                cards[i].interactable = canInteract && !pending;
            }
            string text = TerminalShopRules.Description(selected, russian);
            if (receipt == TerminalPurchaseResult.Success)
                text = russian
                    ? "Награда добавлена в инвентарь. Здесь уже сделана покупка. Обычные перки остаются во вкладке Buy."
                    : "Reward added to your inventory. This terminal's Minecraft offer is claimed. Native perks remain in Buy.";
            else if (receipt == TerminalPurchaseResult.Failed)
                text = russian
                    ? "Не удалось выдать награду. Покупка отменена; валюта возвращена. Можно попробовать ещё раз."
                    : "The reward could not be delivered. The purchase was cancelled and the payment refunded. You can try again.";
            Text(description, text, new Rect(7, 115, 206, 27), 2, Paper);
            string action;
            // Checks run in order: already bought, still loading, balance below cost, otherwise
            // ready; whether the button is enabled is decided separately by session.CanBuy.
            if (bought) action = russian ? "Уже куплено" : "Already purchased";
            else if (!session.Ready) action = russian ? "Загрузка предметов…" : "Loading items…";
            else if (session.Balance(selected) < session.Cost(selected)) action = russian ? "Не хватает тараканов" : "Not enough roaches";
            else action = russian ? "Купить выбранное" : "Purchase selected";
            Text(buyLabel, action, new Rect(3, 3, 138, 10), 3, Color.white, true);
            buy.interactable = canInteract && !pending && session.CanBuy(selected);
            language.interactable = canInteract && !pending;
        }

        /// <summary>
        /// A purchase queued just before the view was disabled is not carried out when it is
        /// enabled again.
        /// </summary>
        private void OnDisable()
        {
            pending = false;
        }

        private static RectTransform Node(string name, Transform parent)
        {
            GameObject node = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform rect = (RectTransform)node.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Uses top-left coordinates with y growing downwards, so Rect(5, 13, ...) becomes
        /// anchoredPosition (5, -13).
        /// </summary>
        private static void Place(RectTransform node, Rect area)
        {
            node.anchorMin = node.anchorMax = new Vector2(0f, 1f);
            node.pivot = new Vector2(0f, 1f);
            node.anchoredPosition = new Vector2(area.x, -area.y);
            node.sizeDelta = new Vector2(area.width, area.height);
        }

        /// <summary>
        /// Decorative images do not catch raycasts; SetColors turns raycasts back on for images
        /// used as button faces.
        /// </summary>
        private static Image Box(string name, Transform parent, Rect area, Color color)
        {
            RectTransform node = Node(name, parent);
            Place(node, area);
            Image image = node.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static RawImage TextNode(string name, Transform parent, Rect area)
        {
            RectTransform node = Node(name, parent);
            Place(node, area);
            RawImage image = node.gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// While the rendered text is taller than the area it retries with a smaller scale down to
        /// 1, and a scale-1 result that still overflows is kept. The image is then centred
        /// vertically: a 6-unit area and a 16-pixel result give height 4 and a 1-unit top offset.
        /// An overflowing result is pinned to the top.
        /// </summary>
        private static void Text(RawImage image, string value, Rect area, int scale, Color color, bool center = false)
        {
            Vector2Int size;
            do
            {
                size = TerminalPixelText.Set(image, value, Mathf.Max(1, Mathf.RoundToInt(area.width * Density)), scale, color, center);
                if (size.y <= area.height * Density) break;
                scale--;
            } while (scale > 0);
            float height = size.y / Density;
            Place(image.rectTransform, new Rect(area.x, area.y + Mathf.Max(0f, (area.height - height) * .5f), area.width, height));
        }

        /// <summary>
        /// Keeps the texture's aspect and centres it: a square texture in the 52 by 56 area becomes
        /// 52 by 52 with a 2-unit top offset.
        /// </summary>
        private static void FitArt(RawImage art, Rect area)
        {
            if (art.texture == null) return;
            float aspect = (float)art.texture.width / art.texture.height;
            float height = Mathf.Min(area.height, area.width / aspect);
            float width = height * aspect;
            Place(art.rectTransform, new Rect(area.x + (area.width - width) * .5f, area.y + (area.height - height) * .5f, width, height));
        }

        /// <summary>
        /// The dark layer is inset at the top-left and the face on every side, leaving a light edge
        /// on the top and left and a dark one on the bottom and right.
        /// </summary>
        private static Button GreyButton(string name, Transform parent, Rect area, out RawImage label)
        {
            Image bevel = Box(name, parent, area, new Color(.72f, .70f, .64f));
            Box("Shadow", bevel.transform, new Rect(1, 1, area.width - 1, area.height - 1), new Color(.07f, .06f, .05f));
            Image face = Box("Face", bevel.transform, new Rect(1, 1, area.width - 2, area.height - 2), Grey);
            Button button = bevel.gameObject.AddComponent<Button>();
            SetColors(button, face, Grey, new Color(.53f, .51f, .45f), new Color(.23f, .22f, .20f));
            label = TextNode("Label", bevel.transform, new Rect(2, 2, area.width - 4, area.height - 4));
            return button;
        }

        /// <summary>
        /// Colour tint multiplies the graphic colour by the block colour, so the face is set to
        /// white and the block alone gives the shade. Focus reuses the hover colour.
        /// </summary>
        private static void SetColors(Button button, Image target, Color normal, Color hover, Color pressed)
        {
            target.raycastTarget = true;
            button.targetGraphic = target;
            button.transition = Selectable.Transition.ColorTint;
            target.color = Color.white;
            button.colors = new ColorBlock
            {
                normalColor = normal,
                highlightedColor = hover,
                selectedColor = hover,
                pressedColor = pressed,
                disabledColor = new Color(.2f, .18f, .15f, .72f),
                colorMultiplier = 1f,
                fadeDuration = .05f
            };
        }
    }
}
