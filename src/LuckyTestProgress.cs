/*
 * Keeps a per-id record of test status, note, opening count and last opening result, and
 * round-trips the whole set through one semicolon-separated string headed by the MKLP1 tag. The
 * constructor parses that string into an ordinal dictionary and sets HadLoadErrors for any
 * malformed field while keeping what it can. An unknown header, or a feedback revision newer than
 * the current one, freezes the input as opaque instead: Save then returns it unchanged and every
 * write is refused. The setters and RecordOpening rebuild whole records and store them through
 * Put, which reports whether anything changed. Static generators layer review feedback revision by
 * revision; SeedInitialFeedbackOnce merges the newest layer into the store, and IsLegacySeed uses
 * the older layers to tell seed-written records apart from ones the player changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MineKnuckle
{
    internal sealed class LuckyTestProgress
    {
        /// <summary>
        /// No byte order mark, and invalid input throws rather than being replaced. Decode
        /// therefore rejects malformed UTF-8, and Encode would throw on a lone surrogate, which is
        /// why ValidId and LimitText never let one through.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Must be the first field exactly; any other first field makes the whole saved string
        /// opaque.
        /// </summary>
        private const string Version = "MKLP1";
        /// <summary>
        /// A stored revision above this marks the data as unsupported. Once the stored revision
        /// reaches it, SeedInitialFeedbackOnce does nothing.
        /// </summary>
        private const int CurrentFeedbackRevision = 8;
        /// <summary>
        /// Cap on note and last-result text in UTF-16 code units, enforced by LimitText on every
        /// write and on load.
        /// </summary>
        internal const int MaximumTextLength = 240;
        internal const int MaximumIdLength = 256;
        /// <summary>
        /// Saturation point for CountOpened, both when counting openings and when parsing saved
        /// counts.
        /// </summary>
        internal const int MaximumOpened = 1000000;
        /// <summary>
        /// Every id here becomes a Passed seed in FeedbackRevisionFour.
        /// </summary>
        internal static readonly string[] Approved123 = { "B005", "B012", "B014", "B015", "B022", "B031", "B037", "B040", "B042", "B043", "B049", "B050", "B061", "B081", "B082", "B083", "B084", "B085", "B087", "B090", "B094", "B095", "B096", "B097", "B098", "B099", "B100", "B101", "B102", "B103", "B104", "B110", "B111" };
        /// <summary>
        /// Each id here gets a fresh seed in CurrentFeedback. SeedInitialFeedbackOnce overwrites
        /// the status of these ids even when the existing record was not written by a seed.
        /// </summary>
        internal static readonly string[] Reviewed128 = { "B001", "B004", "B005", "B012", "B014", "B015", "B018", "B019", "B022", "B023", "B024", "B028", "B031", "B032", "B034", "B035", "B036", "B037", "B038", "B039", "B040", "B041", "B042", "B043", "B044", "B049", "B050", "B051", "B052", "B055", "B056", "B057", "B058", "B059", "B060", "B061", "B062", "B063", "B064", "B065", "B067", "B068", "B069", "B070", "B071", "B072", "B073", "B074", "B075", "B076", "B077", "B081", "B082", "B083", "B084", "B085", "B086", "B087", "B088", "B089", "B090", "B094", "B095", "B096", "B097", "B098", "B099", "B100", "B101", "B102", "B103", "B104", "B105", "B106", "B107", "B108", "B110", "B111", "B112", "B113", "B114", "B115" };
        /// <summary>
        /// Subset of Reviewed128 that is seeded as Questions with a Retest128 note; every other
        /// Reviewed128 id is seeded as Passed.
        /// </summary>
        internal static readonly string[] Questions128 = { "B024", "B032", "B036", "B052", "B068", "B069", "B071", "B089" };

        /// <summary>
        /// Chooses the retest wording per id. Ids without their own case, such as B032 from
        /// Questions128, fall to the default wording.
        /// </summary>
        private static string Retest128(string id)
        {
            string kind;
            switch (id)
            {
                case "B036": kind = "выдача одной обычной книги, читаемый шрифт и наведение/нажатие стрелок перелистывания"; break;
                case "B052": kind = "видимость крючка удочки и расход голода после употребления рыбы"; break;
                case "B069": kind = "лук призрачного всадника в руках скелета"; break;
                case "B024": kind = "расход голода после гнилой плоти из сундука"; break;
                case "B068": kind = "расход голода после гнилой плоти, выпавшей из Боба"; break;
                case "B071": kind = "расход голода после гнилой плоти, выпавшей из лошади-зомби"; break;
                case "B089": kind = "расход голода после гнилой плоти, выпавшей из зомби вторжения"; break;
                default: kind = "расход голода после гнилой плоти"; break;
            }
            return "Повторная проверка правки 1.2.8: " + kind + ". Ранее работавшее событие не отклонено; новая правка ещё не проверена игроком.";
        }

        /// <summary>
        /// Revision seven keeps every revision-six entry whose id is not in Approved127 or
        /// Questions127, then appends one new entry for each id in those two lists, so the newer
        /// entries take the place of the older ones.
        /// </summary>
        private static IEnumerable<LuckyTestRecord> FeedbackRevisionSeven()
        {
            foreach (var value in FeedbackRevisionSix()) if (!IsFeedback127(value.Id)) yield return value;
            foreach (var id in Approved127) yield return Feedback(id, LuckyTestStatus.Passed, "Отзыв по 1.2.6: игрок подтвердил результат. Автоматическая очередь больше не предлагает его повторно.");
            foreach (var id in Questions127) yield return Feedback(id, LuckyTestStatus.Questions, "Отзыв по 1.2.6: поведение исправляется в 1.2.7; требуется проверка игроком. ОК автоматически не выставлен.");
        }
        internal static readonly string[] Approved127 = { "B028", "B035", "B041", "B051", "B056", "B057", "B058", "B059", "B060", "B065", "B067", "B068", "B086", "B107" };
        internal static readonly string[] Questions127 = { "B023", "B024", "B032", "B036", "B063", "B070", "B072", "B074", "B075", "B088", "B105", "B106", "B108" };
        /// <summary>
        /// Membership test over both revision-seven lists, used to filter the revision-six output.
        /// </summary>
        private static bool IsFeedback127(string id) { return Array.IndexOf(Approved127, id) >= 0 || Array.IndexOf(Questions127, id) >= 0; }

        /// <summary>
        /// Same pattern as revision seven: the entries from revision five for the ids listed in
        /// IsFeedback126 are dropped, and the thirteen entries below replace them.
        /// </summary>
        private static IEnumerable<LuckyTestRecord> FeedbackRevisionSix()
        {
            foreach (var value in FeedbackRevisionFive()) if (!IsFeedback126(value.Id)) yield return value;
            foreach (var id in new[] { "B073", "B071", "B076", "B077" }) yield return Feedback(id, LuckyTestStatus.Passed, "Отзыв по 1.2.5: игрок подтвердил работу этого события. Новая версия не выдумывает локальные открытия и тесты.");
            yield return Feedback("B065", LuckyTestStatus.Questions, "Отзыв по 1.2.5: гаст слишком опасен; нужны урон в десять раз меньше и отражение огненного шара ударом. Исправления ждут проверки.");
            yield return Feedback("B070", LuckyTestStatus.Questions, "Отзыв по 1.2.5: башня свиней иногда останавливается; при ударе должна паниковать вся башня. Исправления ждут проверки.");
            yield return Feedback("B072", LuckyTestStatus.Questions, "Отзыв по 1.2.5: плевок ламы слишком маленький и проходит мимо игрока. Исправления ждут проверки.");
            yield return Feedback("B075", LuckyTestStatus.Questions, "Отзыв по 1.2.5: нужны ответ врагов на атаку волка и перенос питомца к хозяину при отставании на 200 метров. Исправления ждут проверки.");
            yield return Feedback("B063", LuckyTestStatus.Questions, "Отзыв по 1.2.5: удары гиганта работают. Общие изменения движения и попадания штатным молотком ещё нужно перепроверить.");
            yield return Feedback("B067", LuckyTestStatus.Questions, "Отзыв по 1.2.5: сильный смешной толчок кролика-убийцы одобрен и сохранён. Попадания штатным молотком ещё нужно перепроверить.");
            foreach (var id in new[] { "B058", "B068", "B074" }) yield return Feedback(id, LuckyTestStatus.Questions, "Отзыв по 1.2.5: остаются вопросы к существам; исправления движения, попаданий и смерти требуют повторного теста игроком.");
        }
        /// <summary>
        /// These thirteen ids are exactly the ids that FeedbackRevisionSix re-emits, so each of
        /// them appears once in its output.
        /// </summary>
        private static bool IsFeedback126(string id)
        {
            switch (id)
            {
                case "B058": case "B068": case "B063": case "B073": case "B065": case "B075":
                case "B067": case "B077": case "B070": case "B071": case "B072": case "B074": case "B076": return true;
                default: return false;
            }
        }
        /// <summary>
        /// Revision five only appends to revision four and filters nothing.
        /// </summary>
        private static IEnumerable<LuckyTestRecord> FeedbackRevisionFive()
        {
            foreach (var value in FeedbackRevisionFour()) yield return value;
            yield return Feedback("B057", LuckyTestStatus.Questions, "Отзыв по 1.2.4: нужны здоровье по виду, сырой лут, паника, попадания молотком, коллизии и смерть; кальмар должен погибать на суше. Исправления ждут проверки.");
            yield return Feedback("B058", LuckyTestStatus.Questions, "Отзыв по 1.2.4: нужны проход сквозь овец, спокойное движение и шерсть цвета овцы. Исправления ждут проверки.");
            yield return Feedback("B062", LuckyTestStatus.Passed, "Отзыв по 1.2.4: работа крипера одобрена. Изменённые раздувание, вспышку и звук нужно проверить отдельно.");
            yield return Feedback("B063", LuckyTestStatus.Questions, "Отзыв по 1.2.4: у гиганта нужно исправить развороты, дрожание движения и смерть. Исправления ждут проверки.");
            yield return Feedback("B067", LuckyTestStatus.Questions, "Отзыв по 1.2.4: кролик-убийца должен погибать от двух ударов. Смешной сильный толчок сохранить. Исправления ждут проверки.");
            yield return Feedback("B068", LuckyTestStatus.Questions, "Отзыв по 1.2.4: у Боба нужны движение у краёв и смерть без зависания. Перевёрнутый меч оставить. Исправления ждут проверки.");
            yield return Feedback("B073", LuckyTestStatus.Questions, "Отзыв по 1.2.4: ведьме нужны самолечение и смерть; мышам один удар и собственные звуки. Исправления ждут проверки.");
            yield return Feedback("B074", LuckyTestStatus.Questions, "Отзыв по 1.2.4: вдвое меньше здоровья всех поколений, проход сквозь слизней и объединение лута в стаки. Исправления ждут проверки.");
            yield return Feedback("B075", LuckyTestStatus.Questions, "Отзыв по 1.2.4: пустой рукой переключать сидение/следование; защита, лечение мясом, ответ врагов на волка, убрать мерцание ошейника. Исправления ждут проверки.");
            yield return Feedback("B077", LuckyTestStatus.Questions, "Отзыв по 1.2.4: обычным кроликам нужны три удара, паника, сырая крольчатина и корректная смерть. Исправления ждут проверки.");
        }
        private static bool IsCreatureFeedback(string id)
        {
            switch (id)
            {
                case "B057": case "B067": case "B077": case "B058": case "B068":
                case "B062": case "B063": case "B073": case "B074": case "B075": return true;
                default: return false;
            }
        }
        /// <summary>
        /// Emits a Passed entry for every Approved123 id, with an extra request sentence for five
        /// of them, and then a Passed entry for each of the seven splash ids.
        /// </summary>
        private static IEnumerable<LuckyTestRecord> FeedbackRevisionFour()
        {
            foreach (var id in Approved123)
            {
                string note = "Отзыв по 1.2.3: игрок проверил и попросил отметить исход как ОК.";
                if (id == "B090") note += " Дополнительно просит ускорить падение на 35% и сократить паузу между наковальнями.";
                else if (id == "B095") note += " Дополнительно просит вдвое приглушить факелы и разрешить их подбор.";
                else if (id == "B083") note += " Дополнительно просит сократить горение после молнии до двух тиков.";
                else if (id == "B037") note += " Дополнительно просит чуть усилить светильник Джека.";
                else if (id == "B015") note += " Требуется поправить иконку обсидиана.";
                yield return Feedback(id, LuckyTestStatus.Passed, note);
            }
            // Ids are built by concatenation, for example "WK_MineKnuckleSplashSpeed".
            foreach (var kind in new[] { "Speed", "Slowness", "Strength", "Poison", "Regeneration", "Harming", "Healing" }) yield return Feedback("WK_MineKnuckleSplash" + kind, LuckyTestStatus.Passed, "Отзыв по 1.2.3: игрок подтвердил эффект зелья; индикаторы и совместная работа одобрены.");
        }
        /// <summary>
        /// Revisions three and two are only read by IsLegacySeed, to recognise records that were
        /// seeded under those revisions.
        /// </summary>
        private static IEnumerable<LuckyTestRecord> FeedbackRevisionThree()
        {
            foreach (var id in new[] { "B005", "B012", "B014", "B040", "B050", "B061", "B087", "B094", "B097", "B099", "B100", "B101", "B102" })
                yield return Feedback(id, LuckyTestStatus.Passed, "Отзыв по 1.2.2: игрок подтвердил работу исхода.");
            yield return Feedback("B042", LuckyTestStatus.Passed, "Отзыв по 1.2.2: выпадение жемчуга подтверждено. Общие эффекты подбора проверяются отдельно.");
            yield return Feedback("B049", LuckyTestStatus.Passed, "Отзыв по 1.2.2: выдача 64 строительных блоков работает.");
            yield return Feedback("B098", LuckyTestStatus.Passed, "Отзыв по 1.2.2: пара блоков и её исходы работают.");
            foreach (var id in new[] { "B103", "B104" }) yield return Feedback(id, LuckyTestStatus.Passed, "Отзыв по 1.2.2: большой блок автоматически открывается, содержимое исхода работает.");
            yield return Feedback("B090", LuckyTestStatus.Questions, "Отзыв по 1.2.2: наковальни падают слишком медленно, есть отказ при занятом месте. Запрошено ускорение и снятие отказа; изменения ещё не проверены игроком.");
            yield return Feedback("B095", LuckyTestStatus.Questions, "Отзыв по 1.2.2: храм работает. Игрок просит менее яркий свет факелов; новое освещение ещё не проверено.");
            foreach (var id in new[] { "B043", "B110", "B111" }) yield return Feedback(id, LuckyTestStatus.Questions, "Отзыв по 1.2.2: выпадение зелий подтверждено. Запрошена переделка механики; скорость, замедление и слабость не отмечены пройденными.");
            yield return Feedback("WK_MineKnuckleSplashPoison", LuckyTestStatus.Passed, "Отзыв по 1.2.2: отравление работает и не убивает игрока. Индикаторы эффектов одобрены.");
            yield return Feedback("WK_MineKnuckleSplashRegeneration", LuckyTestStatus.Passed, "Отзыв по 1.2.2: регенерация работает. Индикаторы эффектов одобрены.");
        }
        private static IEnumerable<LuckyTestRecord> FeedbackRevisionTwo()
        {
            yield return Feedback("B005", LuckyTestStatus.Passed, FirstPassedNote);
            foreach (var id in new[] { "B012", "B014", "B040", "B050", "B061", "B087", "B097", "B099", "B100", "B101", "B102" })
                yield return Feedback(id, LuckyTestStatus.Passed, "Отзыв по 1.2.1: игрок подтвердил работу исхода.");
            yield return Feedback("B042", LuckyTestStatus.Passed, "Отзыв по 1.2.1: выпадение подтверждено; общая ориентация подбора исправляется отдельно.");
            yield return Feedback("B043", LuckyTestStatus.Questions, "Отзыв по 1.2.1: подтверждены выпадение, частицы и бросок зелий. Действие эффектов ещё не подтверждено.");
            yield return Feedback("B049", LuckyTestStatus.Questions, "Отзыв по 1.2.1: исход работает. Просьба выдавать 64 блока; новое количество ещё не проверено игроком.");
            yield return Feedback("B090", LuckyTestStatus.Questions, "Отзыв по 1.2.1: урон работает при выключенном Godmode. Нужны задержка падения, трещины и зазор под крышей; изменения ещё не проверены игроком.");
            yield return Feedback("B098", LuckyTestStatus.Questions, "Отзыв по 1.2.1: появляются два блока. Требуется проверить повторение выбранного B098 при открытии дочерних блоков.");
            foreach (var id in new[] { "B103", "B104" })
                yield return Feedback(id, LuckyTestStatus.Questions, "Отзыв по 1.2.1: содержимое исхода работает. Нужен автоматический запуск большого блока; изменение ещё не проверено игроком.");
            foreach (var id in new[] { "B110", "B111" })
                yield return Feedback(id, LuckyTestStatus.Questions, "Отзыв по 1.2.1: выпадение зелья подтверждено. Действие эффектов ещё не подтверждено.");
        }

        /// <summary>
        /// Seeds carry only an id, status and note. The count is zero, all flags are false and the
        /// result is empty, so a seed never claims an opening happened.
        /// </summary>
        private static LuckyTestRecord Feedback(string id, LuckyTestStatus status, string note)
        {
            return new LuckyTestRecord(id, status, note, 0, false, false, false, "");
        }

        /// <summary>
        /// Returns true when the existing record's id, status and note exactly equal some seed from
        /// a revision at or below the stored feedbackRevision. The count and flags are ignored, so
        /// a record the player has opened still counts as seed-written. For example, at stored
        /// revision 5, a B057 Questions record with the revision-five note matches; the same record
        /// with an edited note does not.
        /// </summary>
        private bool IsLegacySeed(LuckyTestRecord value)
        {
            if (feedbackRevision >= 7)
                foreach (var seed in FeedbackRevisionSeven()) if (seed.Id == value.Id && seed.Status == value.Status && seed.Note == value.Note) return true;
            if (feedbackRevision >= 6)
                foreach (var seed in FeedbackRevisionSix()) if (seed.Id == value.Id && seed.Status == value.Status && seed.Note == value.Note) return true;
            if (feedbackRevision >= 5)
                foreach (var seed in FeedbackRevisionFive()) if (seed.Id == value.Id && seed.Status == value.Status && seed.Note == value.Note) return true;
            if (feedbackRevision >= 4)
                foreach (var seed in FeedbackRevisionFour()) if (seed.Id == value.Id && seed.Status == value.Status && seed.Note == value.Note) return true;
            if (feedbackRevision >= 3)
                foreach (var seed in FeedbackRevisionThree()) if (seed.Id == value.Id && seed.Status == value.Status && seed.Note == value.Note) return true;
            if (feedbackRevision >= 2)
                foreach (var seed in FeedbackRevisionTwo()) if (seed.Id == value.Id && seed.Status == value.Status && seed.Note == value.Note) return true;
            // Checked at any stored revision after the revision lists fail to match. For B090 with
            // Questions status, the answer is decided here by the two anvil notes alone.
            if (value.Id == "B090" && value.Status == LuckyTestStatus.Questions)
                return value.Note == FirstAnvilNote
                    || value.Note == VersionedAnvilNote;
            // A Passed record with FirstPassedNote is recognised only for the ids listed on the
            // next line.
            if (value.Status != LuckyTestStatus.Passed || value.Note != FirstPassedNote) return false;
            switch (value.Id) { case "B005": case "B100": case "B102": case "B014": case "B040": case "B050": case "B087": case "B099": return true; default: return false; }
        }

        /// <summary>
        /// Set for any malformed or duplicated part. Loading carries on with defaults wherever it
        /// can.
        /// </summary>
        internal bool HadLoadErrors { get; private set; }
        /// <summary>
        /// Opaque data is held only when the header or feedback revision could not be accepted.
        /// </summary>
        internal bool UnsupportedVersion { get { return opaque != null; } }
        internal bool InitialFeedbackSeeded { get { return initialFeedbackSeeded; } }
        internal int FeedbackRevision { get { return feedbackRevision; } }
        private const string FirstPassedNote = "По сообщению игрока 13.11; требуется повтор после изменений";
        private const string FirstAnvilNote = "Вдавливает в пол, нет урона; форма наковальни и выход в клетке";
        private const string VersionedAnvilNote = "Отзыв по 1.2.0: вдавливает в пол, нет урона; форма наковальни и выход в клетке";
        private bool initialFeedbackSeeded;
        private int feedbackRevision;
        /// <summary>
        /// Keys compare ordinally. Save writes records in the dictionary's enumeration order.
        /// </summary>
        private readonly Dictionary<string, LuckyTestRecord> records = new Dictionary<string, LuckyTestRecord>(StringComparer.Ordinal);
        /// <summary>
        /// The raw input exactly as given, untrimmed. When it is non-null, it makes the store
        /// read-only and is what Save returns.
        /// </summary>
        private string opaque;

        internal int Count { get { return records.Count; } }
        internal bool IncludePassed { get; private set; }

        /// <summary>
        /// Null or blank input yields an empty, writable store at revision 0 with no load error.
        /// The input is trimmed and split on ';'. Base64 never produces ';' or '|', so the field
        /// separators cannot occur inside encoded text.
        /// </summary>
        internal LuckyTestProgress(string serialized)
        {
            if (string.IsNullOrWhiteSpace(serialized)) return;
            string[] lines = serialized.Trim().Split(';');
            if (lines.Length < 2 || lines[0] != Version) { opaque = serialized; HadLoadErrors = true; return; }
            // Any value other than seed=1 or seed=0 is flagged as an error and leaves the flag
            // false.
            if (lines[1] == "seed=1") initialFeedbackSeeded = true; else if (lines[1] != "seed=0") HadLoadErrors = true;
            for (int i = 2; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                if (lines[i].StartsWith("includePassed=", StringComparison.Ordinal))
                {
                    // 14 is the length of "includePassed=".
                    string value = lines[i].Substring(14);
                    if (value == "0" || value == "1") IncludePassed = value == "1"; else HadLoadErrors = true;
                    continue;
                }
                if (lines[i].StartsWith("feedback=", StringComparison.Ordinal))
                {
                    int value;
                    // 9 is the length of "feedback=". NumberStyles.None accepts digits only, so a
                    // sign, whitespace or a value over int range fails and is flagged as an error.
                    if (!int.TryParse(lines[i].Substring(9), NumberStyles.None, CultureInfo.InvariantCulture, out value)) HadLoadErrors = true;
                    else
                    {
                        // A newer revision, for example feedback=9, discards everything already
                        // parsed and switches the store to opaque. Records are cleared because
                        // fields before this one may already have been read into them.
                        if (value > CurrentFeedbackRevision)
                        {
                            opaque = serialized;
                            HadLoadErrors = true;
                            records.Clear();
                            return;
                        }
                        // A repeated feedback field is flagged as an error, and the larger value
                        // is kept.
                        if (feedbackRevision != 0) HadLoadErrors = true;
                        feedbackRevision = Math.Max(feedbackRevision, value);
                    }
                    continue;
                }
                LuckyTestRecord record;
                // A record that cannot be decoded is skipped. A repeated id is flagged, and the
                // later copy replaces the earlier one.
                if (!ReadRecord(lines[i], out record)) { HadLoadErrors = true; continue; }
                if (records.ContainsKey(record.Id)) HadLoadErrors = true;
                records[record.Id] = record;
            }
        }

        internal string Save()
        {
            // Returning the opaque input verbatim lets unreadable or newer data survive a load and
            // save unchanged.
            if (opaque != null) return opaque;
            // Output is MKLP1;seed=n;includePassed=n;feedback=n followed by one
            // ;id|status|note|count|seen|has|success|result per record. Id, note and result are
            // Base64 of UTF-8 text, and an empty string encodes to an empty field.
            var text = new StringBuilder(Version).Append(initialFeedbackSeeded ? ";seed=1" : ";seed=0").Append(IncludePassed ? ";includePassed=1" : ";includePassed=0")
                .Append(";feedback=").Append(feedbackRevision.ToString(CultureInfo.InvariantCulture));
            foreach (LuckyTestRecord r in records.Values)
                text.Append(';').Append(Encode(r.Id)).Append('|').Append(((int)r.Status).ToString(CultureInfo.InvariantCulture)).Append('|').Append(Encode(r.Note))
                    .Append('|').Append(r.CountOpened.ToString(CultureInfo.InvariantCulture)).Append(r.AutoSeen ? "|1" : "|0").Append(r.HasResult ? "|1" : "|0")
                    .Append(r.LastSuccess ? "|1|" : "|0|").Append(Encode(r.LastResult));
            return text.ToString();
        }
        /// <summary>
        /// Never returns null. An unknown id gives an Unchecked empty record, and a null id gives
        /// one with an empty id.
        /// </summary>
        internal LuckyTestRecord Get(string id) { LuckyTestRecord value; return id != null && records.TryGetValue(id, out value) ? value : Empty(id ?? ""); }
        /// <summary>
        /// Returns false when the store is opaque, the id is invalid, the status is out of range,
        /// or the record already has that status; every other field is kept.
        /// </summary>
        internal bool SetStatus(string id, LuckyTestStatus status)
        {
            if (!CanWrite(id) || !ValidStatus((int)status)) return false;
            LuckyTestRecord old = Get(id);
            return Put(new LuckyTestRecord(id, status, old.Note, old.CountOpened, old.AutoSeen, old.HasResult, old.LastSuccess, old.LastResult));
        }
        /// <summary>
        /// The note is cut by LimitText, and null becomes empty. The return value means the record
        /// actually changed.
        /// </summary>
        internal bool SetNote(string id, string note)
        {
            if (!CanWrite(id)) return false;
            LuckyTestRecord old = Get(id);
            return Put(new LuckyTestRecord(id, old.Status, LimitText(note), old.CountOpened, old.AutoSeen, old.HasResult, old.LastSuccess, old.LastResult));
        }
        internal bool SetIncludePassed(bool value)
        {
            // Returns true only when the flag actually flips.
            if (UnsupportedVersion || IncludePassed == value) return false;
            IncludePassed = value;
            return true;
        }
        /// <summary>
        /// The count rises only on success and stops at MaximumOpened, so with an old count of 3 a
        /// success gives 4 and a failure keeps 3. Either outcome marks the record as seen and as
        /// having a result, and replaces the last outcome and reason.
        /// </summary>
        internal bool RecordOpening(string id, bool success, string reason)
        {
            if (!CanWrite(id)) return false;
            LuckyTestRecord old = Get(id);
            int count = success && old.CountOpened < MaximumOpened ? old.CountOpened + 1 : old.CountOpened;
            return Put(new LuckyTestRecord(id, old.Status, old.Note, count, true, true, success, LimitText(reason)));
        }
        internal bool SeedInitialFeedbackOnce()
        {
            // Runs at most until the stored revision reaches the current one, and never on opaque
            // data. Setting the revision at the end makes a repeat call return false.
            if (UnsupportedVersion || feedbackRevision >= CurrentFeedbackRevision) return false;
            // Captured before the flag is set, so migration applies only to stores seeded earlier.
            // In a never-seeded store, a hand-entered record that happens to equal a seed is left
            // alone.
            bool oldInitial = initialFeedbackSeeded;
            initialFeedbackSeeded = true;
            foreach (var seed in CurrentFeedback())
            {
                LuckyTestRecord existing;
                // Ids not yet present are added as the plain seed.
                if (!records.TryGetValue(seed.Id, out existing)) records.Add(seed.Id, seed);
                else
                {
                    // Existing records are updated only for Reviewed128 ids or legacy seeds. The
                    // count, flags and last result are always kept. The note is replaced when
                    // migrating or when it is empty. For example, an existing B090 with the
                    // player's own note becomes Passed and keeps that note, while a splash id with
                    // player-set values is left untouched.
                    bool retest128 = Array.IndexOf(Reviewed128, seed.Id) >= 0;
                    bool migrate = oldInitial && IsLegacySeed(existing);
                    if (retest128 || migrate)
                        records[seed.Id] = new LuckyTestRecord(seed.Id, seed.Status, migrate || existing.Note.Length == 0 ? seed.Note : existing.Note, existing.CountOpened, existing.AutoSeen, existing.HasResult, existing.LastSuccess, existing.LastResult);
                }
            }
            feedbackRevision = CurrentFeedbackRevision;
            return true;
        }
        /// <summary>
        /// Takes revision seven without the Reviewed128 ids, then emits one entry per Reviewed128
        /// id, so each of those ids is yielded once with its newest wording.
        /// </summary>
        private static IEnumerable<LuckyTestRecord> CurrentFeedback()
        {
            foreach (var value in FeedbackRevisionSeven()) if (Array.IndexOf(Reviewed128, value.Id) < 0) yield return value;
            foreach (var id in Reviewed128)
            {
                bool question = Array.IndexOf(Questions128, id) >= 0;
                yield return Feedback(id, question ? LuckyTestStatus.Questions : LuckyTestStatus.Passed, question ? Retest128(id) : "Отзыв по 1.2.7: игрок подтвердил, что всё остальное работает хорошо. Результат одобрен; локальные открытия и проверки не выдумываются.");
            }
        }

        /// <summary>
        /// Writes need a store that is not opaque and an id that ValidId accepts.
        /// </summary>
        private bool CanWrite(string id) { return !UnsupportedVersion && ValidId(id); }
        /// <summary>
        /// Accepts integer values from Unchecked through Questions inclusive; this check guards
        /// both setters and parsing.
        /// </summary>
        private static bool ValidStatus(int value) { return value >= (int)LuckyTestStatus.Unchecked && value <= (int)LuckyTestStatus.Questions; }
        private static LuckyTestRecord Empty(string id) { return new LuckyTestRecord(id, LuckyTestStatus.Unchecked, "", 0, false, false, false, ""); }
        /// <summary>
        /// Returns false when an identical record is already stored, so callers can treat a true
        /// result as an actual change.
        /// </summary>
        private bool Put(LuckyTestRecord value)
        {
            LuckyTestRecord old;
            if (records.TryGetValue(value.Id, out old) && old.Status == value.Status && old.Note == value.Note && old.CountOpened == value.CountOpened && old.AutoSeen == value.AutoSeen && old.HasResult == value.HasResult && old.LastSuccess == value.LastSuccess && old.LastResult == value.LastResult) return false;
            records[value.Id] = value;
            return true;
        }
        /// <summary>
        /// Exactly eight fields are required. A bad id, note or result encoding rejects the whole
        /// record, whereas a bad status, count or flag keeps the record with a default value and
        /// sets HadLoadErrors.
        /// </summary>
        private bool ReadRecord(string value, out LuckyTestRecord record)
        {
            record = null;
            string[] parts = value.Split('|');
            if (parts.Length != 8) return false;
            string id, note, reason;
            if (!Decode(parts[0], out id) || !ValidId(id) || !Decode(parts[2], out note) || !Decode(parts[7], out reason)) return false;
            int raw;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out raw) || !ValidStatus(raw)) { raw = (int)LuckyTestStatus.Unchecked; HadLoadErrors = true; }
            int count = ReadCount(parts[3]);
            bool seen = ReadFlag(parts[4]), has = ReadFlag(parts[5]), success = ReadFlag(parts[6]);
            // A result or a positive count implies the record was seen. Without a result, success
            // and reason are cleared, so "…|5|0|0|1|…" loads as seen, not successful, with an
            // empty reason.
            if (has || count > 0) seen = true;
            if (!has) { success = false; reason = ""; }
            // Text is cut again, so over-long saved notes are trimmed on load.
            record = new LuckyTestRecord(id, (LuckyTestStatus)raw, LimitText(note), count, seen, has, success, LimitText(reason));
            return true;
        }
        /// <summary>
        /// Parses by hand with an optional sign and digits only, saturating instead of overflowing.
        /// For "1000005", after 100000 the digit 5 finds 100000 &gt; (1000000 − 5) / 10 = 99999, so
        /// the result becomes 1000000. A negative value is rejected only after its digits have been
        /// checked.
        /// </summary>
        private int ReadCount(string value)
        {
            if (value.Length == 0) { HadLoadErrors = true; return 0; }
            int result = 0, index = 0; bool negative = value[0] == '-';
            if (negative || value[0] == '+') index = 1;
            if (index == value.Length) { HadLoadErrors = true; return 0; }
            for (int i = index; i < value.Length; i++)
            {
                int digit = value[i] - '0';
                if (digit < 0 || digit > 9) { HadLoadErrors = true; return 0; }
                if (result > (MaximumOpened - digit) / 10) result = MaximumOpened; else result = result * 10 + digit;
            }
            if (negative) { HadLoadErrors = true; return 0; }
            return result;
        }
        /// <summary>
        /// Only "1" means true. Any value other than "0" is flagged as an error and read as false.
        /// </summary>
        private bool ReadFlag(string value)
        {
            if (value == "1") return true;
            if (value != "0") HadLoadErrors = true;
            return false;
        }
        /// <summary>
        /// Requires a non-blank id of at most 256 UTF-16 units in which every high surrogate is
        /// followed by a low one and no low surrogate stands alone.
        /// </summary>
        private static bool ValidId(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > MaximumIdLength) return false;
            for (int i = 0; i < id.Length; i++)
            {
                if (char.IsHighSurrogate(id[i]))
                {
                    if (i + 1 >= id.Length || !char.IsLowSurrogate(id[i + 1])) return false;
                    i++;
                }
                else if (char.IsLowSurrogate(id[i])) return false;
            }
            return true;
        }
        /// <summary>
        /// Copies at most 240 code units and never splits a surrogate pair. With 239 units copied,
        /// a following pair stops the copy at 239. Lone surrogates become U+FFFD so the strict
        /// encoder can encode the text.
        /// </summary>
        private static string LimitText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var result = new StringBuilder(Math.Min(text.Length, MaximumTextLength));
            for (int i = 0; i < text.Length && result.Length < MaximumTextLength; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    {
                        if (result.Length + 2 > MaximumTextLength) break;
                        result.Append(c).Append(text[++i]);
                    }
                    else result.Append('\uFFFD');
                }
                else result.Append(char.IsLowSurrogate(c) ? '\uFFFD' : c);
            }
            return result.ToString();
        }
        private static string Encode(string value) { return Convert.ToBase64String(Utf8.GetBytes(value)); }
        /// <summary>
        /// Returns false for input that is not valid Base64 or that decodes to malformed UTF-8, so
        /// the caller drops the record instead of failing.
        /// </summary>
        private static bool Decode(string value, out string decoded)
        {
            decoded = null;
            try { decoded = Utf8.GetString(Convert.FromBase64String(value)); return true; }
            catch (FormatException) { return false; }
            catch (DecoderFallbackException) { return false; }
        }
    }
}
