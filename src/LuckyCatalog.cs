/*
 * Holds a fixed, ordered table of lucky event definitions and builds two derived views from it
 * when the class is first used: a case-insensitive index by id and the subset whose Implemented
 * flag is set. The table is created by a static field initializer, and the static constructor then
 * walks it once to fill the index and the filtered list. After that, nothing writes to any of the
 * three collections, so callers only read them through All, Available and Find. All and Available
 * keep the table's order, and Find looks up both implemented and unimplemented entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MineKnuckle
{
	/// <summary>
	/// Static holder with no instance state; its data is ready before the first member access,
	/// because the runtime runs the static constructor exactly once before any static member is
	/// used.
	/// </summary>
	internal static class LuckyCatalog
	{
		/// <summary>
		/// Every definition in the table, in declaration order from B001 through B119, including
		/// entries whose Implemented flag is false; callers that must only offer playable outcomes
		/// should use Available instead.
		/// </summary>
		internal static IReadOnlyList<LuckyEventDefinition> All
		{
			// The getter hands out the same read-only wrapper on every call, so callers cannot
			// add, remove or replace entries through it.
			get
			{
				return all;
			}
		}

		/// <summary>
		/// Only the definitions whose Implemented flag was true when the static constructor ran, in
		/// the same relative order as All; for example, B001 and B004 are listed here while B002
		/// and B003, between them in the table, are left out.
		/// </summary>
		internal static IReadOnlyList<LuckyEventDefinition> Available
		{
			get
			{
				// Returns the wrapper built once in the static constructor; the list behind it is
				// a local of that constructor, so no other code holds a reference that could
				// change its contents.
				return available;
			}
		}

		/// <summary>
		/// Runs after the field initializer for all has already produced the table, because static
		/// field initializers execute before the static constructor body; that ordering is why all
		/// can be read here. If this constructor throws, for example on a duplicate id, the runtime
		/// reports a TypeInitializationException and every later use of the class fails.
		/// </summary>
		static LuckyCatalog()
		{
			// Temporary list that collects implemented entries in table order; it is wrapped at
			// the end and never exposed directly.
			List<LuckyEventDefinition> implemented = new List<LuckyEventDefinition>();
			// The index ignores case, so "B064", "b064" and "b064" in any mix of letter cases all
			// map to the same entry; as a consequence two ids differing only in letter case would
			// count as duplicates.
			byId = new Dictionary<string, LuckyEventDefinition>(StringComparer.OrdinalIgnoreCase);
			// A single pass over the table fills both the index and the implemented list, which
			// keeps both in step with all and preserves its order in Available.
			foreach (LuckyEventDefinition definition in all)
			{
				// Dictionary.Add throws ArgumentException on a key that is already present, so a
				// repeated id in the table, even one that differs only in letter case, stops class
				// initialization instead of silently overwriting the earlier entry. Every id must
				// therefore be unique under the ignore-case comparison.
				byId.Add(definition.Id, definition);
				// Unimplemented entries are still indexed by the line above, so Find can return
				// them, but they never reach Available.
				if (definition.Implemented)
				{
					// Appending inside the loop keeps the filtered list in the same relative order
					// as the table.
					implemented.Add(definition);
				}
			}
			// Wraps the collected list as a read-only view; because the list variable goes out of
			// scope when the constructor ends, the wrapper is the only remaining way to reach it.
			available = implemented.AsReadOnly();
		}

		/// <summary>
		/// Looks up a definition by id and returns null when the id is null, unknown or blank, so
		/// callers must check the result before using it. The match ignores surrounding whitespace
		/// and letter case, and it can return entries that are not implemented; callers that need a
		/// playable outcome should also check Implemented.
		/// </summary>
		internal static LuckyEventDefinition Find(string id)
		{
			// Receives the match from TryGetValue; it is only read on the success path.
			LuckyEventDefinition luckyEventDefinition;
			// The null check comes first because calling Trim on a null id would throw;
			// short-circuit evaluation keeps the lookup from running in that case. Trimming lets
			// padded input match: "  b064 " becomes "b064", which the ignore-case comparer treats
			// as equal to "B064", so that entry is returned. An empty or whitespace-only id trims
			// to an empty string, which is not a key in the index, so the method falls through to
			// return null.
			if (id != null && byId.TryGetValue(id.Trim(), out luckyEventDefinition))
			{
				// Returns the same instance that appears in All, not a copy, so reference
				// comparisons against entries from All or Available succeed.
				return luckyEventDefinition;
			}
			// Reached for a null id or any trimmed id with no entry, for example "B999" or "X001".
			return null;
		}

		/// <summary>
		/// The master table of outcomes, each pairing an id with Russian and English display text
		/// plus further numeric and flag values read elsewhere through LuckyEventDefinition. Order
		/// here sets the order of All and Available. A new entry needs an id not already used,
		/// ignoring letter case, or class initialization fails. Once added, it appears in All and
		/// in the index automatically, and also in Available if its Implemented flag is true. The
		/// array is created inline and referenced only through the read-only wrapper, so its
		/// entries cannot be swapped out after startup.
		/// </summary>
		private static readonly ReadOnlyCollection<LuckyEventDefinition> all = Array.AsReadOnly<LuckyEventDefinition>(new LuckyEventDefinition[]
		{
			new LuckyEventDefinition("B001", "Деревянные инструменты", "Wooden tools", "Три деревянных инструмента: кирка, меч и топор. Слабее железных и алмазных.", "Three wooden tools: pickaxe, sword and axe. Weaker than iron and diamond.", 0, 1.0, true),
			new LuckyEventDefinition("B002", "Каменные инструменты", "Stone tools", "Оригинал: Пять каменных инструментов, включая мотыгу. В WK пока недоступно.", "Original: Five stone tools, including a hoe. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B003", "Золотые инструменты", "Golden tools", "Оригинал: Пять золотых инструментов, включая мотыгу. В WK пока недоступно.", "Original: Five golden tools, including a hoe. Not yet available in WK.", 1, 1.0, false),
			new LuckyEventDefinition("B004", "Железные инструменты", "Iron tools", "2–3 случайных железных инструмента: кирка, меч или топор. Средний урон и скорость добычи.", "2–3 random iron tools: pickaxe, sword or axe. Intermediate damage and mining speed.", 1, 1.0, true),
			new LuckyEventDefinition("B005", "Алмазные инструменты", "Diamond tools", "1–2 алмазных инструмента: кирка, меч или топор. Алмазная лопата остаётся в инвентаре предметов.", "1–2 diamond tools: pickaxe, sword or axe. The existing diamond shovel remains available in the item menu.", 2, 1.0, true),
			new LuckyEventDefinition("B006", "Кожаная броня", "Leather armor", "Оригинал: Полный набор из четырёх частей кожаной брони. В WK пока недоступно.", "Original: A full set of four leather armor pieces. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B007", "Золотая броня", "Golden armor", "Оригинал: Четыре части золотой брони и золотая конская броня. В WK пока недоступно.", "Original: Four golden armor pieces and golden horse armor. Not yet available in WK.", 1, 1.0, false),
			new LuckyEventDefinition("B008", "Кольчужная броня", "Chainmail armor", "Оригинал: Случайные 2–3 части кольчужной брони. В WK пока недоступно.", "Original: A random selection of 2–3 chainmail armor pieces. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B009", "Железная броня", "Iron armor", "Оригинал: Случайные 2–3 части железной брони, включая конскую. В WK пока недоступно.", "Original: A random selection of 2–3 iron armor items, including horse armor. Not yet available in WK.", 1, 1.0, false),
			new LuckyEventDefinition("B010", "Алмазная броня", "Diamond armor", "Оригинал: Случайные 1–2 части алмазной брони, включая конскую. В WK пока недоступно.", "Original: A random selection of 1–2 diamond armor items, including horse armor. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B011", "Конская броня", "Horse armor", "Оригинал: Железная, золотая и алмазная конская броня. В WK пока недоступно.", "Original: Iron, golden and diamond horse armor. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B012", "Лук и стрелы", "Bow and arrows", "Оригинал: лук и 16–32 стрелы. WK: существующие лук и стрелы для карабканья.", "Original: a bow and 16–32 arrows. WK: the existing bow and climbing arrows.", 1, 1.0, true),
			new LuckyEventDefinition("B013", "Губка", "Sponge", "Оригинал: Одна губка; её работа требует системы жидкостей. В WK пока недоступно.", "Original: One sponge; its function requires a fluid system. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B014", "Восемь TNT", "Eight TNT blocks", "Оригинал и WK: восемь обычных TNT в предметах, без немедленного поджигания.", "Original and WK: eight ordinary TNT items, not immediately ignited.", 1, 1.0, true),
			new LuckyEventDefinition("B015", "Обсидиан", "Obsidian", "Оригинал и WK: 14 блоков обсидиана. Размещаются, долго добываются алмазной киркой и выдерживают обычный TNT.", "Original and WK: 14 obsidian blocks. Place them, mine them slowly with a diamond pickaxe; ordinary TNT cannot destroy them.", 1, 1.0, true),
			new LuckyEventDefinition("B016", "Стол зачарования", "Enchanting table", "Оригинал: Один стол зачарования. В WK пока недоступно.", "Original: One enchanting table. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B017", "Рамки портала", "End portal frames", "Оригинал: Случайные 2–6 рамок портала Края. В WK пока недоступно.", "Original: A random supply of 2–6 End portal frames. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B018", "Яйцо дракона", "Dragon egg", "Размещаемое яйцо дракона. Взаимодействие переносит его в свободное место рядом; добыча возвращает предмет.", "A placeable dragon egg. Interact to teleport it to a clear nearby spot; mine it to recover the item.", 1, 1.0, true),
			new LuckyEventDefinition("B019", "Два эндер-сундука", "Two ender chests", "Два эндер-сундука с общим содержимым в текущем забеге. Разрушение контейнера не уничтожает хранилище.", "Two ender chests sharing the same storage in the current run. Breaking a container preserves its contents.", 0, 1.0, true),
			new LuckyEventDefinition("B020", "Маяк", "Beacon", "Оригинал: Один маяк Minecraft. В WK пока недоступно.", "Original: One Minecraft beacon. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B021", "Восемь выбрасывателей", "Eight droppers", "Оригинал: Восемь выбрасывателей Minecraft. В WK пока недоступно.", "Original: Eight Minecraft dropper blocks. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B022", "Сено", "Hay bales", "Оригинал и WK: 8 блоков сена. При приземлении на сено урон от падения снижается на 80%.", "Original and WK: 8 hay bales. Landing on hay reduces fall damage by 80%.", 0, 1.0, true),
			new LuckyEventDefinition("B023", "Стартовый сундук (WK)", "Bonus chest (WK)", "Сундук с едой, древесиной, топором и киркой. Инструменты могут быть деревянными, железными или алмазными.", "A chest with food, wood, an axe and a pickaxe. Tools can be wooden, iron or diamond.", 0, 1.0, true),
			new LuckyEventDefinition("B024", "Сундук подземелья (WK)", "Dungeon chest (WK)", "Припасы подземелья и инструмент случайного материала: деревянного, железного или алмазного.", "Dungeon supplies and a random wooden, iron or diamond tool.", 1, 1.0, true),
			new LuckyEventDefinition("B025", "Сундук крепости (WK)", "Stronghold chest (WK)", "Исключено из событий по решению автора.", "Removed from outcomes at the author’s request.", 1, 1.0, false),
			new LuckyEventDefinition("B026", "Сундук кораблекрушения (WK)", "Shipwreck chest (WK)", "Исключено из событий по решению автора.", "Removed from outcomes at the author’s request.", 1, 1.0, false),
			new LuckyEventDefinition("B027", "Золотые слитки", "Gold ingots", "Исключено из событий по решению автора.", "Removed from outcomes at the author’s request.", 1, 1.0, false),
			new LuckyEventDefinition("B028", "Одна палка", "One stick", "Одна обычная палка как шуточно слабая награда.", "One ordinary stick as a deliberately poor reward.", -1, 1.0, true),
			new LuckyEventDefinition("B029", "Картины", "Paintings", "Оригинал: Четыре картины. В WK пока недоступно.", "Original: Four paintings. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B030", "Два седла", "Two saddles", "Оригинал: Два седла. В WK пока недоступно.", "Original: Two saddles. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B031", "Торт", "Cake", "Оригинал и WK: один торт. Поставь его и ешь по кусочку: 7 укусов восстанавливают голод.", "Original and WK: one cake. Place it and eat it slice by slice: 7 bites restore hunger.", 0, 1.0, true),
			new LuckyEventDefinition("B032", "Гнилая плоть", "Rotten flesh", "Одна гнилая плоть. Её можно съесть; есть риск эффекта голода.", "One piece of rotten flesh. Edible, with a chance of Hunger.", -1, 1.0, true),
			new LuckyEventDefinition("B033", "Звезда Незера", "Nether star", "Оригинал: Одна звезда Незера. В WK пока недоступно.", "Original: One Nether star. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B034", "Именной цветок", "Named flower", "Именной цветок «Романтическая роза»: декоративный предмет для руки и сундука.", "A named Romantic Rose: a decorative collectible to hold or store.", -1, 1.0, true),
			new LuckyEventDefinition("B035", "Кроличье рагу", "Rabbit stew", "5–7 порций рагу. Восстанавливает голод и оставляет миску. Каждая порция занимает отдельный слот.", "5–7 rabbit stews. Restore hunger and leave a bowl; each serving takes one slot.", 1, 1.0, true),
			new LuckyEventDefinition("B036", "Книги и полки", "Books and bookshelves", "6–12 книжных полок и одна книга. Книгу в любой руке можно открыть ЛКМ и листать анекдоты.", "6–12 bookshelves and one book. Left-click with a book in either hand to read and turn joke pages.", 0, 1.0, true),
			new LuckyEventDefinition("B037", "Тыквы и светильники", "Pumpkins and jack-o-lanterns", "Оригинал и WK: по 8–16 тыкв и светильников Джека. Размещённые светильники освещают пространство.", "Original and WK: 8–16 pumpkins and 8–16 jack o'lanterns. Placed lanterns provide real light.", 0, 1.0, true),
			new LuckyEventDefinition("B038", "Золотые яблоки", "Golden apples", "Золотые и зачарованные золотые яблоки: регенерация и поглощение. Зачарованные также дают сопротивление и огнестойкость.", "Golden and enchanted golden apples: regeneration and absorption. Enchanted apples also grant resistance and fire resistance.", 2, 1.0, true),
			new LuckyEventDefinition("B039", "Три ведра молока", "Three milk buckets", "Три ведра молока. Удерживай использование, чтобы выпить и снять действующие эффекты. Остаётся пустое ведро.", "Three milk buckets. Hold use to drink and clear active effects, leaving an empty bucket.", 0, 1.0, true),
			new LuckyEventDefinition("B040", "Мясной набор (WK)", "Meat bundle (WK)", "Оригинал: случайный набор сырого и готового мяса. WK: запас существующих стейков.", "Original: a random raw and cooked meat bundle. WK: a supply of existing steaks.", 1, 1.0, true),
			new LuckyEventDefinition("B041", "Овощной набор", "Vegetable bundle", "Морковь и золотая морковь, картофель и его варианты либо тыквенные пироги. Настоящая еда с разным насыщением.", "Carrots and golden carrots, potatoes and their variants, or pumpkin pies. Real food with individual nutrition.", 1, 1.0, true),
			new LuckyEventDefinition("B042", "Эндер-жемчуг (WK)", "Ender pearls (WK)", "Оригинал: 10 жемчужин и 5 очей Края. WK: десять жемчужин; очи и порталы не добавлены.", "Original: 10 pearls and 5 eyes of ender. WK: ten pearls; no eyes or portals.", 2, 1.0, true),
			new LuckyEventDefinition("B043", "Обычные зелья (WK)", "Ordinary potions (WK)", "4–8 взрывных зелий из 8 базовых эффектов. Каждое занимает отдельный слот. WK: питьевые варианты пока не добавлены.", "4–8 splash potions from 8 basic effects. One bottle per slot. WK adaptation: no drinkable variants yet.", 1, 1.0, true),
			new LuckyEventDefinition("B044", "Яйца появления", "Spawn eggs", "Яйца появления только поддерживаемых существ. Цвет и название показывают вид; использование расходует одно яйцо.", "Spawn eggs for implemented creatures only. Species names and colors identify each egg; use consumes one.", 1, 1.0, true),
			new LuckyEventDefinition("B045", "Головы и черепа", "Heads and skulls", "Оригинал: Случайные 1–3 головы или черепа. В WK пока недоступно.", "Original: A random selection of 1–3 heads or skulls. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B046", "Проигрыватель и пластинки", "Jukebox and records", "Оригинал: Проигрыватель и 1–3 музыкальные пластинки Minecraft. В WK пока недоступно.", "Original: A jukebox and 1–3 Minecraft music discs. Not yet available in WK.", 1, 1.0, false),
			new LuckyEventDefinition("B047", "Ингредиенты для зелий", "Brewing ingredients", "Оригинал: Набор двенадцати ингредиентов и декоративный всплеск зелья. В WK пока недоступно.", "Original: A bundle of twelve ingredient types and a decorative potion splash. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B048", "Набор редстоуна", "Redstone bundle", "Оригинал: Большой набор TNT, редстоуна и механизмов Minecraft. В WK пока недоступно.", "Original: A large bundle of TNT, redstone and Minecraft mechanisms. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B049", "Строительные материалы (WK)", "Building supplies (WK)", "Оригинал: цветная шерсть, терракота или красители. WK: доступные деревянные и каменные блоки.", "Original: colored wool, terracotta or dyes. WK: available wooden and stone blocks.", 1, 1.0, true),
			new LuckyEventDefinition("B050", "Джекпот с салютом (WK)", "Firework jackpot (WK)", "Оригинал: драгоценности и фейерверки. WK: полезные материалы и инструменты с декоративным салютом.", "Original: valuables and fireworks. WK: useful materials and tools with a decorative firework display.", 2, 1.0, true),
			new LuckyEventDefinition("B051", "Кварцевый набор", "Quartz bundle", "Кварцевая руда, блоки, колонны, резной кварц, полублоки, ступени и кварц. Строительные части можно ставить и добывать.", "Quartz ore, blocks, pillars, chiseled quartz, slabs, stairs and quartz items. Building pieces can be placed and mined.", 1, 1.0, true),
			new LuckyEventDefinition("B052", "Удочка и рыба", "Fishing rod and fish", "Рабочая удочка и рыба. Забрось крючок в существо, затем используй ещё раз, чтобы притянуть его.", "A working fishing rod and fish. Hook a creature, then use again to pull it toward you.", 1, 1.0, true),
			new LuckyEventDefinition("B053", "Шуточная безделушка", "Joke trinket", "Оригинал: Часы, тропическая рыба или иглобрюх с шуточной подписью. В WK пока недоступно.", "Original: A clock, tropical fish or pufferfish with a joke name. Not yet available in WK.", -1, 1.0, false),
			new LuckyEventDefinition("B054", "Стак цветов", "Stack of flowers", "Оригинал: Шестьдесят четыре цветка случайного вида. В WK пока недоступно.", "Original: Sixty-four flowers of a random type. Not yet available in WK.", 0, 1.0, false),
			new LuckyEventDefinition("B055", "Зачарованные книги", "Enchanted books", "7–10 книг с одним зачарованием. У наковальни открой меню взаимодействия: одна совместимая книга и предмет стоят один уровень опыта.", "7–10 single-enchantment books. Interact with an anvil: apply one compatible book to one item for exactly one experience level.", 1, 1.0, true),
			new LuckyEventDefinition("B056", "Призмариновый набор", "Prismarine bundle", "Три вида призмарина, светящиеся морские фонари, осколки и кристаллы.", "Three prismarine variants, glowing sea lanterns, shards and crystals.", 1, 1.0, true),
			new LuckyEventDefinition("B057", "Мирное существо", "Passive creature", "Мирное животное: свинья, корова, курица, овца, кролик или кальмар. WK: собственное движение и коллизии; без разведения.", "A passive pig, cow, chicken, sheep, rabbit or squid. WK: local movement and collisions; no breeding.", 0, 1.0, true),
			new LuckyEventDefinition("B058", "Радужные овцы", "Rainbow sheep", "16 разноцветных овец по кругу. Они ходят, реагируют на удары и могут получать урон.", "16 colored sheep in a circle. They walk, react to hits and can take damage.", 1, 1.0, true),
			new LuckyEventDefinition("B059", "Яйца и алмазный дождь", "Eggs and diamond rain", "40 летящих яиц и 20 алмазов. Алмазы принимаются штатным приёмником ценностей WK по одной единице за алмаз.", "40 flying eggs and 20 diamonds. The native WK recycler accepts diamonds at one value per diamond.", 2, 1.0, true),
			new LuckyEventDefinition("B060", "Дождь опыта", "Experience rain", "16–32 бутылочки разбиваются на собираемые сферы опыта. Опыт заполняет настоящую шкалу и повышает уровень.", "16–32 bottles break into collectible experience orbs. XP fills the HUD bar and raises your level.", 2, 1.0, true),
			new LuckyEventDefinition("B061", "Веер TNT", "TNT burst", "Оригинал: 15 зажжённых TNT с запалом 2,5 с. WK: разлетающиеся заряды с ограниченным взрывом.", "Original: 15 primed TNT with a 2.5 s fuse. WK: scattered charges with bounded blast strength.", -2, 1.0, true),
			new LuckyEventDefinition("B062", "Крипер под молнией", "Lightning creeper", "Молния заряжает крипера. Он преследует игрока и взрывается рядом; сложность всей игры не меняется.", "Lightning charges a creeper. It pursues the player and explodes nearby; the global game difficulty is unchanged.", -2, 1.0, true),
			new LuckyEventDefinition("B063", "Гигант", "Giant", "Зомби в шесть раз крупнее обычного. WK: преследует игрока и атакует; сложность всей игры не меняется.", "A zombie six times normal size. WK: pursues and attacks the player; the global game difficulty is unchanged.", -2, 1.0, true),
			new LuckyEventDefinition("B064", "Визер", "Wither", "Визер с тремя головами и огненными черепами. Сложность игры не меняется.", "A three-headed Wither boss firing skulls. The game difficulty is not changed.", -2, 0.1, true),
			new LuckyEventDefinition("B065", "Гаст", "Ghast", "Летающий гаст стреляет огненными шарами: небольшой взрыв, огонь и разрушение мягких блоков. Ударом можно вернуть шар гасту. Урон и толчок взрыва уменьшены в 10 раз.", "A flying ghast shoots fireballs: small blasts, fire and destruction of soft blocks. Hit a fireball to return it to the ghast. Blast damage and knockback reduced tenfold.", -2, 0.2, true),
			new LuckyEventDefinition("B066", "Страж с признаком Elder", "Guardian with Elder flag", "Оригинал: Страж с legacy-полем Elder; точный современный вид не подтверждён. В WK пока недоступно.", "Original: A guardian with a legacy Elder flag; its exact modern variant is unverified. Not yet available in WK.", -2, 0.5, false),
			new LuckyEventDefinition("B067", "Кролик-убийца", "Killer rabbit", "Агрессивный белый кролик с красными глазами: прыгает к игроку и кусает.", "A hostile white rabbit with red eyes: hops toward the player and bites.", -1, 1.0, true),
			new LuckyEventDefinition("B068", "Боб в алмазной броне", "Bob in diamond armor", "Боб: зомби с алмазным мечом и защитой брони. Меч может выпасть; носимой брони для игрока в WK пока нет.", "Bob: a zombie with a diamond sword and armor protection. The sword can drop; WK has no wearable player armor yet.", -2, 1.0, true),
			new LuckyEventDefinition("B069", "Призрачный всадник", "Ghost rider", "Призрачный всадник: скелет на летающей скелетной лошади.", "A ghost rider: a skeleton on a flying skeletal horse.", -2, 1.0, true),
			new LuckyEventDefinition("B070", "Башня из свиней", "Pig tower", "Восемь свиней одна на другой, сверху житель-бездельник. Башня ходит; пассажиры падают, если их опора погибает. WK: без торговли и верховой езды игрока.", "Eight stacked pigs with a nitwit villager on top. The tower walks; passengers fall when their mount dies. WK: no trading or player riding.", 0, 1.0, true),
			new LuckyEventDefinition("B071", "Двенадцать лошадей", "Twelve horses", "Круг из 12 мирных лошадей: обычные, скелетные и зомби. WK: ходят, пугаются ударов и оставляют лут; без сёдел, езды и разведения.", "A circle of 12 passive horses: normal, skeleton and zombie. WK: wandering, panic and species loot; no saddles, riding or breeding.", 1, 1.0, true),
			new LuckyEventDefinition("B072", "Стадо лам", "Llama herd", "Восемь лам четырёх расцветок с именами из оригинала. При нападении плюются в обидчика. WK: без караванов, сундуков и езды.", "Eight llamas with four coats and original names. They spit at attackers. WK: no caravans, chests or riding.", 0, 1.0, true),
			new LuckyEventDefinition("B073", "Ведьма и летучие мыши", "Witch and bats", "Ведьма бросает зелья, вокруг летают 64 мыши. WK: мыши управляются общей стаей, чтобы не перегружать физику.", "A witch throws potions, surrounded by 64 bats. WK: bats use one flock controller to keep physics bounded.", -1, 1.0, true),
			new LuckyEventDefinition("B074", "Огромный слизень", "Giant slime or magma cube", "Гигантский слизень или магмовый куб: прыгает к игроку. Размер соответствует исходному Size=10; механика адаптирована к WK.", "A giant slime or magma cube hops toward the player. Size matches source Size=10; behavior is adapted to WK.", -2, 1.0, true),
			new LuckyEventDefinition("B075", "Стая волков", "Wolf pack", "5–10 дружелюбных волков. Пустой рукой переключаются между сидением и следованием, защищают хозяина и лечатся мясом.", "5–10 friendly wolves. Use an empty hand to toggle sitting/following; they defend their owner and can be healed with meat.", 1, 1.0, true),
			new LuckyEventDefinition("B076", "Компания кошек", "Cat gathering", "5–10 дружелюбных кошек: 11 шкурок, цветные ошейники и сердца. Пустой рукой переключаются между сидением и следованием. WK: без разведения и отпугивания криперов.", "5–10 friendly cats: 11 coats, colored collars and hearts. Use an empty hand to toggle sitting/following. WK: no breeding or creeper repulsion.", 1, 1.0, true),
			new LuckyEventDefinition("B077", "Группа кроликов", "Rabbit gathering", "5–10 мирных кроликов со случайными шкурками и частицами сердец.", "5–10 passive rabbits with random skins and heart particles.", 1, 1.0, true),
			new LuckyEventDefinition("B078", "Торговец оружием и зельями", "Weapon and potion trader", "Оригинал: Пять одноразовых сделок за алмазы: оружие, удочка и зелья. В WK пока недоступно.", "Original: Five one-use diamond trades for weapons, a fishing rod and potions. Not yet available in WK.", 1, 1.0, false),
			new LuckyEventDefinition("B079", "Торговец бронёй", "Armor trader", "Оригинал: Четыре одноразовые сделки с зачарованной алмазной бронёй. В WK пока недоступно.", "Original: Four one-use trades for enchanted diamond armor. Not yet available in WK.", 1, 1.0, false),
			new LuckyEventDefinition("B080", "Торговец инструментами", "Tool trader", "Оригинал: Четыре одноразовые сделки с зачарованными алмазными инструментами. В WK пока недоступно.", "Original: Four one-use trades for enchanted diamond tools. Not yet available in WK.", 1, 1.0, false),
			new LuckyEventDefinition("B081", "Падающий железный блок", "Falling iron block", "Железный блок падает с высоты 7 блоков, с дымом и звуком тушения. После посадки добывается; сам блок не наносит ударного урона.", "An iron block falls from 7 blocks above, with smoke and an extinguish sound. Mine it after landing; the block itself deals no impact damage.", 0, 1.0, true),
			new LuckyEventDefinition("B082", "Падающий золотой блок", "Falling gold block", "Золотой блок падает с высоты 7 блоков, с частицами пламени и звуком выстрела гаста. Пламя декоративное; блок можно добыть.", "A gold block falls from 7 blocks above, with flame particles and a ghast shot sound. The flames are decorative; the block can be mined.", 0, 1.0, true),
			new LuckyEventDefinition("B083", "Падающий алмазный блок", "Falling diamond block", "Алмазный блок падает с высоты 7 блоков. В месте открытия бьёт молния: электрический урон и короткое горение на два тика игроку и существам поблизости.", "A diamond block falls from 7 blocks above. Lightning strikes the opening point, dealing electrical damage and two short fire ticks to nearby players and creatures.", 1, 1.0, true),
			new LuckyEventDefinition("B084", "Падающий изумрудный блок", "Falling emerald block", "Изумрудный блок падает с высоты 7 блоков, с зелёными частицами и звуком травы. После посадки его можно добыть.", "An emerald block falls from 7 blocks above, with green particles and a grass sound. Mine it after landing.", 0, 1.0, true),
			new LuckyEventDefinition("B085", "Падающий лазуритовый блок", "Falling lapis block", "Лазуритовый блок падает с высоты 7 блоков, с брызгами и звуком плавания. Брызги декоративные, жидкость не создаётся.", "A lapis block falls from 7 blocks above, with splash particles and a swimming sound. The splashes are decorative; no fluid is created.", 0, 1.0, true),
			new LuckyEventDefinition("B086", "Радужная падающая башня", "Falling rainbow tower", "Девять цветных блоков глазурованной керамики и алмазный блок падают с высот до 50 блоков. Затем ударяет молния.", "Nine glazed terracotta colors and a diamond block fall from heights up to 50 blocks, followed by lightning.", 2, 1.0, true),
			new LuckyEventDefinition("B087", "Столб TNT (WK)", "TNT column (WK)", "Оригинал: падающий столб TNT; авторская удача +2. WK: компактная колонна из девяти зарядов с последовательным взрывом, без редстоун-блока.", "Original: a falling TNT column; author luck +2. WK: a compact column of nine sequentially exploding charges, without a redstone block.", 2, 1.0, true),
			new LuckyEventDefinition("B088", "Маленькая копия игрока (WK)", "Mini player stand (WK)", "Малыш Стив. После удара убегает от игрока, смешно перебирая ногами и придерживая зад.", "Baby Steve flees after a hit, comically flailing his legs and holding his backside.", 0, 1.0, true),
			new LuckyEventDefinition("B089", "Нашествие монстров", "Monster invasion", "Нашествие поддерживаемых монстров и временные слепота с замедлением. Молоко снимает эффекты.", "An invasion of implemented monsters with temporary blindness and slowness. Milk clears the effects.", -2, 1.0, true),
			new LuckyEventDefinition("B090", "Клетка с наковальней (WK)", "Anvil cage (WK)", "Клетка со своим полом и отверстием в крыше. Две быстрые наковальни с коротким интервалом; каждая снимает 4,5 сердца, не толкает игрока и добывается после посадки.", "A cage with its own floor and a roof opening. Two fast-falling anvils with a short gap; each deals 4.5 hearts, passes through the player and is mineable after landing.", -2, 1.0, true),
			new LuckyEventDefinition("B091", "Клетка с лавой", "Lava cage", "Оригинал: Клетка вокруг игрока и лава над ним. В WK пока недоступно.", "Original: A cage around the player with lava above. Not yet available in WK.", -2, 1.0, false),
			new LuckyEventDefinition("B092", "Водяная клетка", "Water cage", "Оригинал: Замкнутая камера из обсидиана, стекла и воды. В WK пока недоступно.", "Original: An enclosed chamber of obsidian, glass and water. Not yet available in WK.", -2, 1.0, false),
			new LuckyEventDefinition("B093", "Яма, паутина и лава", "Pit, cobwebs and lava", "Оригинал: Глубокая яма под игроком с паутиной и лавой. В WK пока недоступно.", "Original: A deep pit beneath the player with cobwebs and lava. Not yet available in WK.", -2, 1.0, false),
			new LuckyEventDefinition("B094", "Счастливая крепость", "Lucky fort", "Крепость из песчаника и золота по оригинальной схеме; четыре блока удачи +75. Разбирается киркой.", "Original sandstone and gold fort layout; four Lucky Blocks at luck +75. Mine it with a pickaxe.", 2, 1.0, true),
			new LuckyEventDefinition("B095", "Счастливый храм", "Lucky temple", "Храм по оригинальной схеме: песчаник, ступени, золото, восемь подбираемых факелов и восемь блоков удачи +75. Вес 0,4.", "Original temple layout: sandstone, stairs, gold, eight collectible torches and eight Lucky Blocks at luck +75. Weight 0.4.", 2, 0.4, true),
			new LuckyEventDefinition("B096", "Бедрок и табличка", "Bedrock and sign", "Бедрок и одна из четырёх шуточных табличек. Блок не добывается и не разрушается TNT; кнопка очистки событий удаляет эту преграду.", "Bedrock and one of four joke signs. The block cannot be mined or destroyed by TNT; Clear events removes the obstacle.", -1, 1.0, true),
			new LuckyEventDefinition("B097", "Большой взрыв", "Large explosion", "Оригинал: взрыв с параметром силы 6. WK: ограниченный взрыв с уроном и толчком, без съёмочного множителя.", "Original: an explosion with strength parameter 6. WK: a bounded explosion with damage and impulse, without filming multipliers.", -2, 1.0, true),
			new LuckyEventDefinition("B098", "Выбор из двух блоков", "Choice of two blocks", "Оригинал и WK: два одинаковых блока с удачей +100 и −100; счастливый расположен случайно.", "Original and WK: two identical blocks at luck +100 and −100; the lucky side is randomized.", 0, 1.0, true),
			new LuckyEventDefinition("B099", "Колодец богатства (WK)", "Wishing well (WK)", "Оригинал: колодец с монетой и драгоценностями. WK: удар по центральному блоку вместо броска монеты выдаёт полезные припасы.", "Original: a coin-operated well with valuables. WK: hit the center block instead of tossing a coin to receive useful supplies.", 2, 1.0, true),
			new LuckyEventDefinition("B100", "Колодец с едой (WK)", "Food well (WK)", "Оригинал: картофельный дождь из колодца. WK: удар по центральному блоку вместо монеты выдаёт стейки вместо картофеля.", "Original: a well producing potato rain. WK: hit the center block instead of tossing a coin; steaks replace potatoes.", 1, 1.0, true),
			new LuckyEventDefinition("B101", "Взрывной колодец (WK)", "Explosive well (WK)", "Оригинал: колодец с монетой запускает 20 TNT. WK: удар по центральному блоку вместо броска монеты запускает заряды.", "Original: a coin-operated well launches 20 TNT. WK: hit the center block instead of tossing a coin to launch the charges.", -2, 1.0, true),
			new LuckyEventDefinition("B102", "Слизевый замок (WK)", "Slime castle (WK)", "Оригинал и WK: постройка 5×5×5 из 73 слизевых блоков с отскоком. Заменяет мешающие блоки мода.", "Original and WK: a 5×5×5 structure of 73 bouncy slime blocks. Replaces obstructing mod blocks.", 0, 1.0, true),
			new LuckyEventDefinition("B103", "Большой счастливый блок (WK)", "Giant lucky block (WK)", "Оригинал: гигантский блок и рычаг. WK: сразу начинается пять секунд трещин, затем выдаёт полезные награды.", "Original: a giant block with a lever. WK: immediately start five seconds of cracks, followed by useful rewards.", 2, 1.0, true),
			new LuckyEventDefinition("B104", "Большой несчастливый блок (WK)", "Giant unlucky block (WK)", "Оригинал: гигантский блок, рычаг и TNT. WK: сразу начинается пять секунд трещин, затем выбрасывает 15 TNT.", "Original: a giant block with a lever and TNT. WK: immediately start five seconds of cracks, then launch 15 TNT.", -2, 1.0, true),
			new LuckyEventDefinition("B105", "Меч героя", "Hero sword", "Именной алмазный меч с усиленным уроном, огнём и зачарованным блеском. Конкретные чары указаны в имени.", "A named diamond sword with increased damage, Fire Aspect and enchantment glint. Its name lists the rolled effects.", 2, 1.0, true),
			new LuckyEventDefinition("B106", "Лук героя", "Hero bow", "Зачарованный лук: больше урона, горящие стрелы и усиленное отбрасывание. Стрелы расходуются.", "An enchanted bow with increased damage, flaming arrows and stronger knockback. Arrows are consumed.", 2, 1.0, true),
			new LuckyEventDefinition("B107", "Трезубец героя (WK)", "Hero trident (WK)", "Усиленный зачарованный трезубец с возвращением. WK: всегда трезубец; арбалет пока не добавлен.", "A stronger enchanted returning trident. WK: always a trident; crossbows are not implemented.", 2, 1.0, true),
			new LuckyEventDefinition("B108", "Инструменты героя (WK)", "Hero tools (WK)", "1–2 зачарованных инструмента: кирка, топор или лопата. Быстрее добывают подходящие материалы; шанс дополнительного обычного блока.", "1–2 enchanted pickaxes, axes or shovels. Faster mining of suitable materials and a chance for an extra ordinary block.", 2, 1.0, true),
			new LuckyEventDefinition("B109", "Броня героя", "Hero's armor", "Оригинал: Случайные 1–2 именованные части зачарованной алмазной брони. В WK пока недоступно.", "Original: A random selection of 1–2 named enchanted diamond armor pieces. Not yet available in WK.", 2, 1.0, false),
			new LuckyEventDefinition("B110", "Полезное зелье героя (WK)", "Hero potion (WK)", "Взрывное зелье: регенерация, скорость, сила. Адаптация WK: 3 эффекта вместо 7–10 эффектов оригинала.", "Splash potion: regeneration, speed and strength. WK adaptation: 3 effects instead of the original 7–10.", 2, 1.0, true),
			new LuckyEventDefinition("B111", "Вредное зелье (WK)", "Harmful potion (WK)", "Сразу разбивается при открытии: яд, замедление и слабость на 1–5 минут. Адаптация WK: 3 эффекта вместо 5–7 оригинальных.", "Breaks immediately on opening: poison, slowness and weakness for 1–5 minutes. WK adaptation: 3 effects instead of the original 5–7.", 1, 1.0, true),
			new LuckyEventDefinition("B112", "Lucky Sword", "Lucky Sword", "Lucky Sword с непредсказуемыми эффектами при успешном ударе: лечение, отбрасывание, огонь или молния.", "Lucky Sword with random successful-hit effects: healing, knockback, fire or lightning.", 2, 1.5, true),
			new LuckyEventDefinition("B113", "Lucky Bow", "Lucky Bow", "Lucky Bow: попадания оплаченных стрел могут вызвать существо, TNT, толчок или вредное зелье.", "Lucky Bow: impacts from paid arrows can summon a creature, TNT, knockback or a harmful splash.", 2, 1.5, true),
			new LuckyEventDefinition("B114", "Lucky Potions", "Lucky Potions", "10–15 Lucky Potions с удачей +100 или −100. Разбиваются при броске и вызывают поддерживаемые случайные эффекты.", "10–15 Lucky Potions with +100 or −100 luck. Throw to trigger supported random splash effects.", 2, 1.5, true),
			new LuckyEventDefinition("B115", "Полный Lucky-набор", "Full Lucky set", "Полный набор Lucky: меч, лук и зелья, с праздничным салютом. Без брони.", "A full Lucky set: sword, bow and potions, with celebratory fireworks. No armor.", 2, 1.0, true),
			new LuckyEventDefinition("B116", "Щит", "Shield", "Выпадает один щит, который можно подобрать и использовать.", "Drops one shield to pick up and use.", 1, 1.0, true),
			new LuckyEventDefinition("B117", "Разбитое зелье удачи −100", "Instant Lucky Potion −100", "При открытии сразу разбивается одна Lucky Potion −100 и вызывает один случайный отрицательный исход. Бутылочка не выпадает предметом.", "Opening immediately shatters one Lucky Potion −100 and triggers one random harmful outcome. No collectible bottle is dropped.", -2, 1.0, true),
			new LuckyEventDefinition("B118", "Разбитое зелье удачи +100", "Instant Lucky Potion +100", "При открытии сразу разбивается одна Lucky Potion +100 и вызывает один случайный положительный исход. Бутылочка не выпадает предметом.", "Opening immediately shatters one Lucky Potion +100 and triggers one random helpful outcome. No collectible bottle is dropped.", 2, 1.0, true),
			new LuckyEventDefinition("B119", "Испытание ветра", "Wind Trials", "Булава и 16 зарядов ветра. Брось заряд под ноги и приземлись на моба с булавой в руке.", "A mace and 16 wind charges. Launch yourself, then land on a mob with the mace in hand.", 1, 1.0, true)
		});

		/// <summary>
		/// Assigned only in the static constructor, after all exists; marking it readonly prevents
		/// any later reassignment, so Available always returns the wrapper built during
		/// initialization.
		/// </summary>
		private static readonly ReadOnlyCollection<LuckyEventDefinition> available;

		/// <summary>
		/// Id index built from all in the static constructor and only read afterwards, by Find. Its
		/// comparer ignores letter case and it contains every entry, implemented or not, so it
		/// always holds as many keys as the table has entries.
		/// </summary>
		private static readonly Dictionary<string, LuckyEventDefinition> byId;
	}
}
