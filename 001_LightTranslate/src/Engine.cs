/*
 * Translates a selection through a cloud service and links word pairs between the source and its
 * translation. Translate checks the selection and sends it with its context. It gives each
 * returned pair a distinct occurrence that overlaps no other pair, then stores the answer's job
 * under a receipt key built from config, selection, context and translation. Align turns the
 * resolved pairs into character spans locally. Locate, which backs MatchChinese, MatchEnglish and
 * Match, sends the stored receipt as the parent, so Translate must first succeed for the same
 * inputs or matching throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LightTranslate {
    // One answer. translation is the answer the service returned; every
    // span below is located against it locally.
    public class Pair {
        public string source;
        public string target;
        /// <summary>
        /// 0-based occurrence index, counted by Occurrence; ResolveOccurrences overwrites what the
        /// service sent.
        /// </summary>
        public int sourceOccurrence;
        public int targetOccurrence;
    }

    public class Answer {
        public string translation;
        public string job;
        public string note;
        public List<Pair> alignments;
    }

    /// <summary>
    /// S and T are start indices in source and translation; SL and TL are the matched lengths.
    /// </summary>
    public class Span { public int S, T, SL, TL; }
    // What the renderer holds for one selection: the selected text and the
    // context around it.
    public class Selection { public string Text, Context; }

    public static class Engine {
        // Occurrence (0-based) of part in text, or -1.
        public static int Occurrence(string text, string part, int occurrence) {
            // A null or empty part, or a negative occurrence, gives -1 before any search.
            if (string.IsNullOrEmpty(part) || occurrence < 0) return -1;
            int i = -1;
            for (int n = 0; n <= occurrence; n++) {
                // Each search starts one character past the previous hit, so overlapping hits
                // count: "aa" in "aaa" has occurrence 0 at 0 and occurrence 1 at 1.
                i = text.IndexOf(part, i + 1, StringComparison.Ordinal);
                if (i < 0) return -1;
            }
            return i;
        }

        // Device-local location only; no translation text is sent here.
        public static List<Span> Align(string source, Answer a) {
            var spans = new List<Span>();
            if (a.alignments == null) return spans;
            foreach (var p in a.alignments) {
                if (p == null) continue;
                // A pair is dropped silently if either side is not found; spans overlap unless
                // ResolveOccurrences ran first.
                int s = Occurrence(source, p.source, p.sourceOccurrence);
                int t = Occurrence(a.translation, p.target, p.targetOccurrence);
                if (s >= 0 && t >= 0) spans.Add(new Span {
                    S = s, T = t, SL = p.source.Length, TL = p.target.Length });
            }
            return spans;
        }

        // First occurrence of part that overlaps no used character, or -1
        // (at most 1,000 occurrences are tried).
        static int FreeOccurrence(string text, string part, bool[] used) {
            // Each Occurrence call rescans from the start, so trying n costs n+1 searches.
            for (int n = 0; n < 1000; n++) {
                int at = Occurrence(text, part, n);
                if (at < 0) return -1;
                bool free = true;
                // at + part.Length never exceeds text.Length, so the index stays inside used.
                for (int i = at; i < at + part.Length; i++) if (used[i]) free = false;
                if (free) return n;
            }
            return -1;
        }

        // Gives every pair a distinct occurrence on both sides; pairs that
        // cannot be placed without overlapping a kept pair are dropped.
        public static void ResolveOccurrences(string source, Answer answer) {
            var sourceUsed = new bool[source.Length];
            var targetUsed = new bool[answer.translation.Length];
            var kept = new List<Pair>();
            // alignments must be non-null here; Translate replaces null with an empty list first.
            foreach (var p in answer.alignments) {
                if (p == null || string.IsNullOrEmpty(p.source)
                    || string.IsNullOrEmpty(p.target)) continue;
                // Example: source "the cat and the dog" with two "the" pairs; the first takes
                // occurrence 0 at 0, and the second skips that used hit and takes occurrence 1 at
                // 12.
                int sn = FreeOccurrence(source, p.source, sourceUsed);
                int tn = FreeOccurrence(answer.translation, p.target, targetUsed);
                if (sn < 0 || tn < 0) continue;
                p.sourceOccurrence = sn;
                p.targetOccurrence = tn;
                // FreeOccurrence returns an occurrence number, not a position, so the start is
                // looked up again before marking characters.
                int s = Occurrence(source, p.source, sn);
                int t = Occurrence(answer.translation, p.target, tn);
                for (int i = s; i < s + p.source.Length; i++) sourceUsed[i] = true;
                for (int i = t; i < t + p.target.Length; i++) targetUsed[i] = true;
                kept.Add(p);
            }
            // Pairs keep their order, and earlier pairs win any overlap.
            answer.alignments = kept;
        }

        public static async Task<Answer> Translate(Config config, Selection selection,
                CancellationToken token, Action<Answer> partial = null) {
            config.Validate();
            // The 1,000-character limit counts UTF-16 code units.
            if (string.IsNullOrWhiteSpace(selection.Text) || selection.Text.Length > 1000)
                throw new Exception("每次请选择 1–1,000 个原文字符。");
            // The epoch is read before the network call and stored with the receipt.
            int epoch = CloudTransport.Cache.Epoch;
            string context = CloudTransport.Context(selection.Context);
            var req = new Dictionary<string, object> {
                { "kind", "translate" }, { "source", selection.Text }, { "context", context }
            };
            // lang is sent only for Chinese text; otherwise the key is left out.
            if (Lang.IsChinese(selection.Text)) req["lang"] = "zh";
            var js = new JavaScriptSerializer();
            string body = await CloudTransport.Call(config, req, token);
            var a = js.Deserialize<Answer>(body);
            // An answer without a translation or job throws, so nothing is cached for it.
            if (a == null || string.IsNullOrWhiteSpace(a.translation) || string.IsNullOrEmpty(a.job))
                throw new Exception("服务未返回完整译文，请重试。");
            if (a.alignments == null) a.alignments = new List<Pair>();
            // The service's own occurrence numbers are replaced here, and pairs that cannot be
            // placed are removed.
            Engine.ResolveOccurrences(selection.Text, a);
            // Selection-specific receipt; do not mirror it with a global answer key.
            CloudTransport.Cache.Put(CloudTransport.ReceiptKey(config, selection.Text, context, a.translation),
                a.job, epoch);
            return a;
        }

        public class MatchResult {
            public bool none; public int sourceStart, sourceLength, targetStart, targetLength;
        }

        // Locate one selection against the current answer through the
        // service. "none" means no match; nothing is shown.
        static async Task<Span> Locate(Config config, string source, string translation,
                string side, int start, int length, string context, CancellationToken token) {
            bool srcZh = Lang.IsChinese(source);
            // For English source the side passes through; for Chinese source it is swapped, so
            // side "zh" sends direction "en".
            string dir = srcZh ? (side == "en" ? "zh" : "en") : side;
            // Bind the match to the CURRENT parent's receipt; no renderer-
            // supplied job. No receipt means no bound parent; hard refusal.
            string parent;
            // The key must come from the same config, source, context and translation as at
            // Translate, or the lookup fails and this throws.
            if (!CloudTransport.Cache.TryGet(CloudTransport.ReceiptKey(config, source, context, translation), out parent))
                throw new Exception("当前句子的连接信息已清理，请重新翻译后定位词语。");
            var req = new Dictionary<string, object> {
                { "kind", "match" }, { "source", source },
                { "context", CloudTransport.Context(context) },
                { "translation", translation }, { "direction", dir },
                { "start", start }, { "length", length }, { "parent", parent } };
            if (srcZh) { req["lang"] = "zh"; }
            var js = new JavaScriptSerializer();
            string body = await CloudTransport.Call(config, req, token);
            var r = js.Deserialize<MatchResult>(body);
            // A null or "none" result gives null, not an exception.
            if (r == null || r.none) return null;
            return new Span { S = r.sourceStart, SL = r.sourceLength,
                T = r.targetStart, TL = r.targetLength };
        }

        // Every case-insensitive, non-overlapping occurrence start of part.
        // Empty part → no matches.
        public static List<int> Locations(string text, string part) {
            var found = new List<int>();
            // A whitespace-only part also returns an empty list.
            if (string.IsNullOrWhiteSpace(part)) return found;
            int i = 0;
            while (i < text.Length) {
                int at = text.IndexOf(part, i, StringComparison.OrdinalIgnoreCase);
                if (at < 0) break;
                found.Add(at);
                // The search resumes past the whole match, so hits never overlap: "aa" in "aaaa"
                // gives 0 and 2, unlike Occurrence.
                i = at + part.Length;
            }
            return found;
        }

        // Current face of a pressed Chinese selection, or null.
        public static Task<Span> MatchChinese(Config config, string source,
                string translation, int start, int length, CancellationToken token,
                string context = "") {
            return Locate(config, source, translation, "zh", start, length, context, token);
        }

        // Current face of a pressed English selection, or null.
        public static Task<Span> MatchEnglish(Config config, string source,
                string translation, int start, int length, CancellationToken token,
                string context = "") {
            return Locate(config, source, translation, "en", start, length, context, token);
        }

        // The source text matched by the first occurrence of a Chinese part of
        // the translation, or null. Routes through Locate so the request
        // carries the bound parent.
        public static async Task<string> Match(Config config, string source,
                string translation, string chinese, CancellationToken token,
                string context = "") {
            // An ordinal, case-sensitive search that finds only the first occurrence.
            int at = translation.IndexOf(chinese, StringComparison.Ordinal);
            if (at < 0) return null;
            var s = await Locate(config, source, translation, "zh", at, chinese.Length, context, token);
            // The source text is cut out with the start and length the service returned.
            return s == null ? null : source.Substring(s.S, s.SL);
        }
    }
}
