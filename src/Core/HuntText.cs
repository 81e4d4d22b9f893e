/*
 * Maps hunt roles, winning teams and scores to fixed display labels, decides whether and for how
 * long the end-of-match result panel shows, and finds a banner rectangle that stays clear of
 * already occupied UI areas. ResultPresentationWindow keeps one dismissed flag tied to the
 * session, authority term, run, round and stage of the last snapshot it saw, so any change of that
 * scope makes the panel eligible again. ResultBannerLayout builds candidates as UiBounds and tests
 * each with the padded intersection check.
 */
using System;
namespace HuntMod.Core {
    public static class HuntText {
        /// <summary>
        /// Any value not listed here, including an unrecognised enum value, falls through to the
        /// waiting label.
        /// </summary>
        public static string Role(HuntRole role) {
            switch (role) {
                case HuntRole.Survivor: return "求生";
                case HuntRole.Hunter: return "猎人";
                case HuntRole.FalseHunter: return "伪猎人";
                default: return "等待加入";
            }
        }
        /// <summary>
        /// Any team other than Survivors or Hunters, such as None, yields the draw label.
        /// </summary>
        public static string Winner(HuntTeam team) {
            switch (team) {
                case HuntTeam.Survivors: return "求生获胜";
                case HuntTeam.Hunters: return "猎人获胜";
                default: return "平局";
            }
        }
        /// <summary>
        /// The hunter score is printed first and the survivor score last; s must not be null.
        /// </summary>
        public static string Scores(HuntSnapshot s) { return "猎人 " + s.HunterScore + " ：" + s.SurvivorScore + " 求生"; }
    }
    // Presentation ownership is tied to the authoritative match; this
    // deliberately does not require combat rules to still be running.
    public sealed class ResultPresentationWindow {
        /// <summary>
        /// These fields are the scope key of the last snapshot seen; dismissed only applies within
        /// that scope.
        /// </summary>
        Guid session; int term, run, round, stage; bool dismissed;
        void Scope(HuntSnapshot s) {
            if (s == null) return;
            // A change in any one key field re-keys the window and clears dismissed, e.g. going
            // from Round 3 to Round 4 lets the panel show again after an earlier skip.
            if (session != s.Session || term != s.AuthorityTerm || run != s.Run || round != s.Round || stage != s.Stage) { session = s.Session; term = s.AuthorityTerm; run = s.Run; round = s.Round; stage = s.Stage; dismissed = false; }
        }
        public bool Visible(HuntSnapshot s, double now, bool cinematic) {
            Scope(s);
            // A cinematic sets dismissed for the rest of this scope, so the panel stays hidden
            // after the cinematic ends.
            if (cinematic) dismissed = true;
            // The close time must lie ahead of now but no further than ResultDisplaySeconds, with
            // 1 ms of slack, so a close time set beyond the display length keeps the panel hidden.
            return s != null && !s.FlowOnly && s.Phase == HuntPhase.Finished && !dismissed && !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0 && s.ResultClosesAt > now && s.ResultClosesAt - now <= HuntRules.ResultDisplaySeconds + .001;
        }
        public void Skip(HuntSnapshot s) { Scope(s); dismissed = true; }
        /// <summary>
        /// Rounds up: 4.2 s left shows 5; a hidden panel reports 0.
        /// </summary>
        public int Seconds(HuntSnapshot s, double now) { return Visible(s,now,false) ? (int)Math.Ceiling(s.ResultClosesAt - now) : 0; }
        /// <summary>
        /// The countdown comes from Seconds, so while the panel is hidden the label shows 0.
        /// </summary>
        public string SkipLabel(HuntSnapshot s, double now) { return "按T继续（" + Seconds(s,now) + "s后自动关闭）"; }
    }
    public struct UiBounds {
        public float X,Y,Width,Height;
        public UiBounds(float x,float y,float width,float height) { X=x; Y=y; Width=width; Height=height; }
        /// <summary>
        /// Zero or negative sizes and any NaN or infinite field make the bounds invalid.
        /// </summary>
        public bool Valid { get { return Finite(X) && Finite(Y) && Finite(Width) && Finite(Height) && Width>0 && Height>0; } }
        static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        /// <summary>
        /// The gap widens the other rectangle on every side; the comparisons are strict, so edges
        /// exactly gap apart do not count as intersecting.
        /// </summary>
        public bool Intersects(UiBounds other, float gap) { return X < other.X+other.Width+gap && X+Width > other.X-gap && Y < other.Y+other.Height+gap && Y+Height > other.Y-gap; }
    }
    public static class ResultBannerLayout {
        public static bool TryPlace(float width, float height, float wantedWidth, float wantedHeight, System.Collections.Generic.IList<UiBounds> native, out UiBounds result) {
            result = default(UiBounds);
            var screen = new UiBounds(0,0,width,height);
            if (!screen.Valid || float.IsNaN(wantedWidth) || float.IsNaN(wantedHeight) || wantedWidth <= 0 || wantedHeight <= 0) return false;
            // Width is capped at the screen width minus 32 (16 per side), e.g. a 400-wide screen
            // and a wanted 500 give w = 368; below 180, or with too little height for the banner
            // plus 32, placement fails.
            float w = Math.Min(wantedWidth, width-32f); if (w < 180f || height < wantedHeight + 32f) return false;
            // x centres the banner horizontally; topHalf is the y at which it would be vertically
            // centred.
            float x = (width-w) * 0.5f, topHalf = (height-wantedHeight) * 0.5f;
            // Search upward from the centred position in small steps while
            // keeping a margin to the top edge of the screen.
            for (float offset = 0; offset <= height; offset += 4f) {
                float y = topHalf - offset;
                // Stops once the banner would start above y = 16; e.g. height 300 and wanted 100
                // give topHalf 100 and try y = 100, 96, …, 16, which is 22 candidates.
                if (y < 16) break;
                var candidate = new UiBounds(x,y,w,wantedHeight);
                bool conflicts = false;
                // Invalid occupied rectangles are ignored and each valid one is padded by 8; with
                // a null list the centred candidate is taken at once.
                if (native != null) foreach (var occupied in native) if (occupied.Valid && candidate.Intersects(occupied,8)) { conflicts = true; break; }
                if (!conflicts) { result = candidate; return true; }
            }
            return false;
        }
    }
}
