/*
 * Translates the mod's user-facing strings between Russian and English using one fixed table of
 * paired phrases. SetLanguage reads a language code and stores the target language in Russian. Get
 * then rewrites any text into that language: it scans left to right, replaces the longest table
 * phrase found at each position, and copies every other character unchanged. Results are cached
 * per input string, and the cache is tagged with the language it was built for, so a language
 * switch empties it before the next lookup. No setup is needed: without a SetLanguage call the
 * target is English.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MineKnuckle
{
    /// <summary>
    /// All state is static and shared by every caller, and Get both reads and writes the cache, so
    /// even a plain lookup changes shared state.
    /// </summary>
    public static class ModText
    {
        /// <summary>
        /// One table row holds the Russian and English forms of the same phrase. Get matches on
        /// whichever side is the source language and emits the other side, so each row works in
        /// both directions.
        /// </summary>
        private sealed class Pair
        {
            /// <summary>
            /// Russian form: matched against input when the target is English, and emitted when the
            /// target is Russian.
            /// </summary>
            internal readonly string Ru;
            /// <summary>
            /// English form, used the opposite way to Ru. Matching is ordinal, so case must agree
            /// exactly: "Wood" matches only "Wood", not "WOOD".
            /// </summary>
            internal readonly string En;

            internal Pair(string ru, string en)
            {
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Row order matters only for ties: when two rows have equal-length source phrases that
        /// both match, the earlier row wins. "Камень" appears twice, so Russian input "Камень"
        /// becomes "Stone", and "Трезубец" becomes "ENCHANTED TRIDENT". Fragments with leading or
        /// trailing spaces, such as "Рекорд: " and " м", let concatenated text be translated in one
        /// call: "Рекорд: 12 м" becomes "Record: 12 m", with the digits copied through.
        /// </summary>
        private static readonly Pair[] Pairs = new Pair[]
        {
            new Pair("Золотое яблоко", "GOLDEN APPLE"),
            new Pair("Зачарованное золотое яблоко", "ENCHANTED GOLDEN APPLE"),
            new Pair("Ведро молока", "MILK BUCKET"),
            new Pair("Ведро", "BUCKET"),
            new Pair("Яйцо призыва", "SPAWN EGG"),
            new Pair("Удочка", "FISHING ROD"),
            new Pair("Сырая треска", "RAW COD"),
            new Pair("Тропическая рыба", "TROPICAL FISH"),
            new Pair("Иглобрюх", "PUFFERFISH"),
            new Pair("Зачарованная книга", "ENCHANTED BOOK"),
            new Pair("Романтическая роза", "ROMANTIC ROSE"),
            new Pair("Яйцо дракона", "DRAGON EGG"),
            new Pair("Эндер-сундук", "ENDER CHEST"),
            new Pair("Деревянная кирка", "Wooden Pickaxe"),
            new Pair("Деревянный меч", "Wooden Sword"),
            new Pair("Деревянный топор", "Wooden Axe"),
            new Pair("Железная кирка", "Iron Pickaxe"),
            new Pair("Железный меч", "Iron Sword"),
            new Pair("Железный топор", "Iron Axe"),
            new Pair("Книжная полка", "BOOKSHELF"),
            new Pair("Кварцевый блок", "QUARTZ BLOCK"),
            new Pair("Резной кварцевый блок", "CHISELED QUARTZ BLOCK"),
            new Pair("Кварцевая колонна", "QUARTZ PILLAR"),
            new Pair("Кварцевая плита", "QUARTZ SLAB"),
            new Pair("Кварцевые ступени", "QUARTZ STAIRS"),
            new Pair("Кварцевая руда", "NETHER QUARTZ ORE"),
            new Pair("Призмарин", "PRISMARINE"),
            new Pair("Призмариновые кирпичи", "PRISMARINE BRICKS"),
            new Pair("Тёмный призмарин", "DARK PRISMARINE"),
            new Pair("Морской фонарь", "SEA LANTERN"),
            new Pair("Красная глазурованная керамика", "RED GLAZED TERRACOTTA"),
            new Pair("Оранжевая глазурованная керамика", "ORANGE GLAZED TERRACOTTA"),
            new Pair("Жёлтая глазурованная керамика", "YELLOW GLAZED TERRACOTTA"),
            new Pair("Лаймовая глазурованная керамика", "LIME GLAZED TERRACOTTA"),
            new Pair("Голубая глазурованная керамика", "LIGHT BLUE GLAZED TERRACOTTA"),
            new Pair("Синяя глазурованная керамика", "BLUE GLAZED TERRACOTTA"),
            new Pair("Фиолетовая глазурованная керамика", "PURPLE GLAZED TERRACOTTA"),
            new Pair("Пурпурная глазурованная керамика", "MAGENTA GLAZED TERRACOTTA"),
            new Pair("Розовая глазурованная керамика", "PINK GLAZED TERRACOTTA"),
            new Pair("Золотой слиток", "GOLD INGOT"), new Pair("Яйцо", "EGG"), new Pair("Алмаз", "DIAMOND"), new Pair("Кроличье рагу", "RABBIT STEW"),
            new Pair("Миска", "BOWL"), new Pair("Книга", "BOOK"), new Pair("Бумага", "PAPER"), new Pair("Кварц Нижнего мира", "NETHER QUARTZ"), new Pair("Призмариновый осколок", "PRISMARINE SHARD"),
            new Pair("Призмариновые кристаллы", "PRISMARINE CRYSTALS"), new Pair("Золотая морковь", "GOLDEN CARROT"), new Pair("Ядовитый картофель", "POISONOUS POTATO"), new Pair("Тыквенный пирог", "PUMPKIN PIE"),
            new Pair("Яблоко", "APPLE"), new Pair("Хлеб", "BREAD"), new Pair("Сырой лосось", "RAW SALMON"), new Pair("Уголь", "COAL"), new Pair("Пшеница", "WHEAT"),
            new Pair("Белая шерсть", "WHITE WOOL"), new Pair("Оранжевая шерсть", "ORANGE WOOL"), new Pair("Пурпурная шерсть", "MAGENTA WOOL"), new Pair("Голубая шерсть", "LIGHT BLUE WOOL"),
            new Pair("Жёлтая шерсть", "YELLOW WOOL"), new Pair("Лаймовая шерсть", "LIME WOOL"), new Pair("Розовая шерсть", "PINK WOOL"), new Pair("Серая шерсть", "GRAY WOOL"),
            new Pair("Светло-серая шерсть", "LIGHT GRAY WOOL"), new Pair("Бирюзовая шерсть", "CYAN WOOL"), new Pair("Фиолетовая шерсть", "PURPLE WOOL"), new Pair("Синяя шерсть", "BLUE WOOL"),
            new Pair("Коричневая шерсть", "BROWN WOOL"), new Pair("Зелёная шерсть", "GREEN WOOL"), new Pair("Красная шерсть", "RED WOOL"), new Pair("Чёрная шерсть", "BLACK WOOL"),
            new Pair("Сырая говядина", "RAW BEEF"), new Pair("Сырая свинина", "RAW PORKCHOP"), new Pair("Жареная свинина", "COOKED PORKCHOP"), new Pair("Курятина", "RAW CHICKEN"),
            new Pair("Жареная курятина", "COOKED CHICKEN"), new Pair("Крольчатина", "RAW RABBIT"), new Pair("Жареная крольчатина", "COOKED RABBIT"), new Pair("Баранина", "RAW MUTTON"),
            new Pair("Жареная баранина", "COOKED MUTTON"), new Pair("Гнилая плоть", "ROTTEN FLESH"), new Pair("Морковь", "CARROT"), new Pair("Картофель", "POTATO"),
            new Pair("Печёный картофель", "BAKED POTATO"), new Pair("Паучий глаз", "SPIDER EYE"), new Pair("Кожа", "LEATHER"), new Pair("Перо", "FEATHER"), new Pair("Кроличья шкурка", "RABBIT HIDE"),
            new Pair("Кроличья лапка", "RABBIT'S FOOT"), new Pair("Чернильный мешок", "INK SAC"), new Pair("Порох", "GUNPOWDER"), new Pair("Светокаменная пыль", "GLOWSTONE DUST"),
            new Pair("Сахар", "SUGAR"), new Pair("Бутылочка", "GLASS BOTTLE"), new Pair("Палка", "STICK"), new Pair("Редстоуновая пыль", "REDSTONE DUST"), new Pair("Железный слиток", "IRON INGOT"),
            new Pair("Нить", "STRING"), new Pair("Кость", "BONE"), new Pair("Слеза гаста", "GHAST TEAR"), new Pair("Обсидиан", "OBSIDIAN"), new Pair("Сноп сена", "HAY BALE"),
            new Pair("Торт", "CAKE"), new Pair("Тыква", "PUMPKIN"), new Pair("Светильник Джека", "JACK O'LANTERN"), new Pair("Железный блок", "IRON BLOCK"),
            new Pair("Алмазный блок", "DIAMOND BLOCK"), new Pair("Изумрудный блок", "EMERALD BLOCK"), new Pair("Лазуритовый блок", "LAPIS BLOCK"), new Pair("Бедрок", "BEDROCK"),
            new Pair("Удачи", "Good Luck"), new Pair("Ааарргх!!", "Aaarrgh!!"),
            new Pair("Булава, 64 заряда ветра и 64 стейка.", "Mace, 64 wind charges and 64 steaks."),
            new Pair("Алмазная кирка, 64 лаки-блока, 10 стейков и 5 зачарованных золотых яблок.", "Diamond pickaxe, 64 Lucky Blocks, 10 steaks and 5 enchanted golden apples."),
            new Pair("Настроить клавиши", "Key bindings"), new Pair("Неразрушимый блок", "UNBREAKABLE"),
            new Pair("Взрывное зелье лечения", "SPLASH POTION OF HEALING"), new Pair("Взрывное зелье вреда", "SPLASH POTION OF HARMING"), new Pair("Взрывное зелье регенерации", "SPLASH POTION OF REGENERATION"),
            new Pair("Взрывное зелье отравления", "SPLASH POTION OF POISON"), new Pair("Взрывное зелье стремительности", "SPLASH POTION OF SWIFTNESS"), new Pair("Взрывное зелье замедления", "SPLASH POTION OF SLOWNESS"),
            new Pair("Взрывное зелье силы", "SPLASH POTION OF STRENGTH"), new Pair("Взрывное зелье слабости", "SPLASH POTION OF WEAKNESS"), new Pair("Взрывное зелье героя", "HERO SPLASH POTION"),
            new Pair("Взрывное вредное зелье", "HARMFUL SPLASH POTION"), new Pair("Наковальня", "ANVIL"), new Pair("Железные прутья", "IRON BARS"), new Pair("Песчаник", "SANDSTONE"),
            new Pair("Золотой блок", "GOLD BLOCK"), new Pair("Ступени из песчаника", "SANDSTONE STAIRS"), new Pair("Нужна кирка", "PICKAXE REQUIRED"),
            new Pair("Лаки-блок", "LUCKY BLOCK"), new Pair("Лаки-блоки: тест", "Lucky Block tests"), new Pair("Не удалось начать забег. Подробности в LogOutput.log.", "Could not start the run. See LogOutput.log."),
            new Pair("Предметы пополнены | F7: наборы", "REFILLED SELECTED ITEMS | F7: LOADOUT"), new Pair("Эндер-жемчуг: место назначения занято", "ENDER PEARL: DESTINATION BLOCKED"),
            new Pair("Строитель", "Builder"), new Pair("Взрывник", "Demolition"), new Pair("TNT руинер", "TNT Runner"), new Pair("Случайная древесина", "Random wood"),
            new Pair("Случайный камень", "Random stone"), new Pair("Спидраннер", "Speedrunner"), new Pair("Дятел Вуди", "Woody Woodpecker"), new Pair("Шахтёр", "Miner"),
            new Pair("По 3 стака дерева и камня, кирка, топор и еда.", "3 stacks each of wood and stone, pickaxe, axe and food."),
            new Pair("TNT, кирка, огниво, два вида факелов и еда.", "TNT, pickaxe, flint and steel, both torches and food."),
            new Pair("2 × 16 жемчуга, 2 × 64 стрелы, лук, трезубец, щит и еда.", "2 × 16 pearls, 2 × 64 arrows, bow, trident, shield and food."),
            new Pair("7 случайных стаков дерева, алмазный топор и еда.", "7 random wood stacks, diamond axe and food."),
            new Pair("7 случайных стаков камня, алмазная кирка и еда.", "7 random stone stacks, diamond pickaxe and food."),
            new Pair("Не удалось выдать набор. Нажми «Пополнить».", "Could not give the kit. Press Refill."), new Pair("Не удалось выдать часть предметов.", "Some items could not be given."),
            new Pair("Предметы мода убраны. Можно выдать новый набор.", "Mod items removed. You can give a new kit."), new Pair("Очистка завершилась с ошибкой. Подробности — в журнале мода.", "Could not clear all items. See the mod log."),
            new Pair("MineKnuckle: наборы", "MineKnuckle: kits"), new Pair("ВЫБЕРИ СТАРТОВЫЙ НАБОР", "CHOOSE YOUR STARTER KIT"),
            new Pair("Готовый набор целиком. Меняющиеся блоки — случайный материал.", "Take the whole kit. Cycling blocks mean a random material."), new Pair("Назад", "Back"), new Pair("Закрыть", "Close"),
            new Pair("Пополнить", "Refill"), new Pair("Убрать предметы", "Clear items"), new Pair("Начать забег", "Start run"), new Pair("Выдать набор", "Give kit"),
            new Pair("Сохранить набор", "Save kit"), new Pair("YouTube автора", "Creator's YouTube"),
            new Pair("Природа", "Nature"), new Pair("Дерево", "Wood"), new Pair("Камень", "Stone"), new Pair("Постройки", "Building"), new Pair("Снаряжение", "Equipment"), new Pair("Расходники", "Supplies"),
            new Pair("Земля с травой", "GRASS"), new Pair("Камень", "STONE"), new Pair("Дубовые доски", "OAK PLANKS"), new Pair("Слизь", "SLIME"),
            new Pair("Булыжник", "COBBLESTONE"), new Pair("Сундук", "CHEST"), new Pair("Печь", "FURNACE"), new Pair("Верстак", "CRAFTING TABLE"), new Pair("Дубовое бревно", "OAK LOG"), new Pair("Еловое бревно", "SPRUCE LOG"), new Pair("Берёзовое бревно", "BIRCH LOG"),
            new Pair("Еловые доски", "SPRUCE PLANKS"), new Pair("Берёзовые доски", "BIRCH PLANKS"), new Pair("Бревно тёмного дуба", "DARK OAK LOG"), new Pair("Доски тёмного дуба", "DARK OAK PLANKS"),
            new Pair("Гранит", "GRANITE"), new Pair("Диорит", "DIORITE"), new Pair("Андезит", "ANDESITE"), new Pair("Каменные кирпичи", "STONE BRICKS"), new Pair("Замшелый булыжник", "MOSSY COBBLESTONE"),
            new Pair("Глубинный сланец", "DEEPSLATE"), new Pair("Колотый сланец", "COBBLED DEEPSLATE"), new Pair("Редстоун-факел", "REDSTONE TORCH"), new Pair("Алмазная кирка", "DIAMOND PICKAXE"),
            new Pair("Алмазный топор", "DIAMOND AXE"), new Pair("Алмазная лопата", "DIAMOND SHOVEL"), new Pair("Алмазный меч", "DIAMOND SWORD"), new Pair("Огниво", "FLINT AND STEEL"), new Pair("Трезубец", "ENCHANTED TRIDENT"),
            new Pair("Трезубец", "TRIDENT"), new Pair("Лук", "BOW"), new Pair("Щит", "SHIELD"), new Pair("Булава", "MACE"), new Pair("Заряд ветра", "WIND CHARGE"), new Pair("Факел", "TORCH"),
            new Pair("Жареная говядина", "COOKED BEEF"), new Pair("Стрелы", "ARROW"), new Pair("Стрелы", "ARROWS"), new Pair("Эндер-жемчуг", "ENDER PEARL"), new Pair("БЛОКИ", "BLOCKS"),
            new Pair("Зажми использование, чтобы есть", "HOLD USE TO EAT"), new Pair("Ты сыт", "HUNGER FULL"), new Pair("Огонь потушен", "FIRE EXTINGUISHED"), new Pair("Используй, чтобы ударить", "USE TO STRIKE"),
            new Pair("Крюк закреплён", "PITON SECURED"), new Pair("Закрепи крюк киркой", "USE PICKAXE TO HAMMER PITON"), new Pair("Наведи на TNT, доски или землю", "AIM AT TNT, PLANKS OR THE GROUND"), new Pair("Используй, чтобы поджечь TNT", "USE TO LIGHT TNT"),
            new Pair("Используй, чтобы зажечь огонь", "USE TO LIGHT A FIRE"), new Pair("Наведи на землю или верх блока", "AIM AT THE GROUND OR A BLOCK TOP"), new Pair("Факелы закончились", "NO TORCHES LEFT"),
            new Pair("Ячейка занята", "CELL OCCUPIED"), new Pair("Слишком далеко", "OUT OF REACH"), new Pair("Недостаточно места", "NOT ENOUGH SPACE"), new Pair("Используй, чтобы поставить редстоун-факел", "USE TO PLACE REDSTONE TORCH"),
            new Pair("Наведи на свой блок", "AIM AT YOUR BLOCK"), new Pair("Наведи на поверхность", "AIM AT A SURFACE"), new Pair("Наведи на свободную поверхность", "AIM AT A CLEAR SURFACE"), new Pair("Зажми использование, чтобы копать", "HOLD USE TO MINE"),
            new Pair("Используй, чтобы поставить", "USE TO PLACE"), new Pair("Блоки закончились", "NO BLOCKS LEFT"), new Pair("Слишком близко к тебе", "TOO CLOSE TO YOU"),
            new Pair("СЪЁМКА / ВЫСОТА", "FILMING / HEIGHT"), new Pair("СЪЁМКА / TNT", "FILMING / TNT"), new Pair("Настроить TNT", "TNT settings"), new Pair("Шкала высоты", "Height meter"),
            new Pair("Высоты можно задать, стоя на одном месте.", "Set both heights without moving."), new Pair("0% — начальная высота, м", "0% — start height, m"), new Pair("100% — конечная высота, м", "100% — end height, m"),
            new Pair("Проход через границу, м", "Transition passage, m"), new Pair("Можно вводить 1723.4 или 1723,4. Верх должен быть выше нуля.", "Use 1723.4 or 1723,4. End must be above start."),
            new Pair("Применить высоты", "Apply heights"), new Pair("Сбросить рекорд", "Reset record"), new Pair("Задать 0 здесь", "Set 0 here"), new Pair("Задать 100 здесь", "Set 100 here"),
            new Pair("Запись идёт. Падение не уменьшает рекорд.", "Recording. Falling will not lower your record."), new Pair("Калибровка готова. Вернись к точке 0.", "Ready. Return to the start height."),
            new Pair("Введи высоты или задай точки своим положением.", "Enter heights or use your current position."), new Pair("Кружок остаётся на рекорде. Белая стрелка — текущая высота.", "Portrait marks the record. White arrow shows current height."),
            new Pair("F6 / Esc — закрыть. Значения применяются кнопкой.", "F6 / Esc to close. Press Apply to use the values."), new Pair("Вернуться в игру", "Return to game"), new Pair("Ноль задан. Поднимись и задай точку 100.", "Start set. Enter the end height or set it above."),
            new Pair("Верх задан. Вернись к нулю — запись начнётся сама.", "End set. Return to start to begin recording."), new Pair("Сначала задай ноль; точка 100 должна быть выше.", "Set the start first; the end must be above it."),
            new Pair("Рекорд сброшен. Для новой записи вернись к нулю.", "Record reset. Return to start to record again."), new Pair("Неверные числа: верх должен быть выше нуля.", "Invalid values: end must be above start."),
            new Pair("Высоты применены. Вернись к нулю для записи.", "Heights applied. Return to start to record."), new Pair("Параметры применены к выбранному TNT.", "Settings applied to the selected TNT."), new Pair("Новые TNT: ", "New TNT: "), new Pair("ВЫСОТА", "HEIGHT"),
            new Pair("МАКС ", "BEST "), new Pair("СЕЙЧАС ", "NOW "), new Pair("Сейчас: ", "Current: "), new Pair("Рекорд: ", "Record: "), new Pair(" м", " m"), new Pair("F6: задай 0 и 100", "F6: set start and end"),
            new Pair("Новые TNT: скин и мощность сохраняются при размещении.", "New TNT keeps its selected skin and power when placed."),
            new Pair("Мощность: ×", "Power: ×"), new Pair("Толчок ×", "Launch ×"), new Pair("   Радиус ×", "   Radius ×"),
            new Pair("Скин — только внешний вид. Мощность выбирается отдельно.", "Skin changes appearance only. Power is independent."),
            new Pair("Применить к TNT в прицеле", "Apply to aimed TNT"), new Pair("Наведи прицел на поставленный TNT.", "Aim at a placed TNT block."), new Pair("В прицеле: ×", "Aimed TNT: ×"),
            new Pair("Мощность от 1 до 1000. Фитиль — 4 с. F6 / Esc — закрыть.", "Power 1 to 1000. Fuse: 4 s. F6 / Esc to close."), new Pair("Обычный", "Vanilla"), new Pair("Ядерный", "Nuclear"),
            new Pair("Ледяной", "Ice"), new Pair("Незер", "Nether"), new Pair("Алмазный", "Diamond"), new Pair("Бомба", "Bomb"),
            new Pair("Падаем со стилем!", "Falling with style!"), new Pair("Падаем со скал!", "Falling off cliffs!"), new Pair("Небо — не предел!", "The sky is the limit!"),
            new Pair("Наконец-то лестницы!", "Finally with ladders!"), new Pair("Не смотри прямо на жуков!", "Don't look directly at the bugs!"), new Pair("Большие острые зубы!", "Big Pointy Teeth!"),
            new Pair("Стой, время молотка!", "Stop, hammertime!"), new Pair("Беги, трус! Я голоден!", "Run, coward! I hunger!"), new Pair("Что-то здесь не так...", "Something's not quite right..."), new Pair("Выживи!", "Survive!"),
            new Pair("ЗАПИСИ ОБЪЯВЛЕНИЙ: ", "PA RECORDINGS: "), new Pair(" экспортировано, ", " exported, "), new Pair(" недоступно | ", " unavailable | ")
        };

        /// <summary>
        /// Maps each input string to its translation for the language recorded in cachedRussian.
        /// Its size is bounded at 512 entries by clearing it whole, not by evicting single items.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// Language the cached values were produced for. Get compares it with Russian on every
        /// call, so it never returns a translation in the other direction. It starts false,
        /// matching Russian's default.
        /// </summary>
        private static bool cachedRussian;
        /// <summary>
        /// True means the output is Russian and English phrases are the source; false means the
        /// output is English. Only SetLanguage changes it.
        /// </summary>
        public static bool Russian { get; private set; }

        /// <summary>
        /// Accepts loosely formatted codes. Any code not recognised as Russian selects English, and
        /// that includes null and empty.
        /// </summary>
        public static void SetLanguage(string code)
        {
            // Normalises the code before comparing: null becomes empty, surrounding spaces are
            // removed, case is folded with invariant rules, and underscores become hyphens. For
            // example " ru_RU " becomes "ru-ru".
            code = (code ?? "").Trim().ToLowerInvariant().Replace('_', '-');
            // Recognises the language name written in English or in Russian, the bare code, or any
            // regional variant beginning "ru-". "ru-ru" passes the prefix test, while "rus" does
            // not.
            Russian = code == "russian" || code == "русский" || code == "ru" || code.StartsWith("ru-");
        }

        /// <summary>
        /// Returns text rendered in the current target language. Only phrases from the source side
        /// of the table are searched for, so text already in the target language mostly passes
        /// through unchanged. Digits, punctuation and unknown words are copied as they are.
        /// </summary>
        public static string Get(string text)
        {
            // Null and empty inputs return an empty string without touching the cache, so callers
            // never receive null.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // After a language switch every cached value is in the wrong language, so the cache is
            // emptied and re-tagged before the lookup.
            if (cachedRussian != Russian) { cache.Clear(); cachedRussian = Russian; }
            // A cache hit skips the scan. Without it, the scan makes one pass over the whole table
            // for every character position.
            string cached; if (cache.TryGetValue(text, out cached)) return cached;
            StringBuilder result = new StringBuilder();
            // index marks the next unconsumed character. Each loop iteration consumes either one
            // whole matched phrase or one raw character, so index always advances and the loop
            // ends.
            int index = 0;
            while (index < text.Length)
            {
                // Holds the longest match starting at index; bestLength 0 means no match yet.
                Pair best = null; int bestLength = 0;
                foreach (Pair pair in Pairs)
                {
                    // The source side is the language being translated from: English phrases when
                    // the target is Russian, Russian phrases otherwise.
                    string from = Russian ? pair.En : pair.Ru;
                    // Skips phrases no longer than the current best, which makes the longest match
                    // win and keeps the earliest row on ties. It also skips phrases that would run
                    // past the end of text, which keeps CompareOrdinal within bounds.
                    if (from.Length <= bestLength || index + from.Length > text.Length) continue;
                    // Compares the phrase with text at index, case-sensitively and with no
                    // word-boundary check, so a phrase can match inside a longer word unless a
                    // longer phrase covers the same start. For "Ведро молока", both "Ведро" (5
                    // characters) and "Ведро молока" (12) match at 0; the longer one wins and the
                    // result is "MILK BUCKET".
                    if (string.CompareOrdinal(text, index, from, 0, from.Length) == 0) { best = pair; bestLength = from.Length; }
                }
                // If no phrase starts here, one character is copied and the scan moves on by one.
                // After a match, the target-side phrase is appended and the whole source phrase is
                // skipped.
                if (best == null) result.Append(text[index++]);
                else { result.Append(Russian ? best.Ru : best.En); index += bestLength; }
            }
            string value = result.ToString();
            // Once the cache holds 512 entries it is emptied before the new entry is stored. This
            // keeps memory bounded even when callers pass many distinct strings, such as text with
            // changing numbers.
            if (cache.Count >= 512) cache.Clear();
            cache[text] = value;
            return value;
        }
    }
}
