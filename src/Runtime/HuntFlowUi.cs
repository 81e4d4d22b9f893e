/*
 * Builds and refreshes an in-room overlay for the hunt mode: a host-only enable toggle placed
 * under the native boarding pass, a vote dialog, a top score notch, a state prompt and an F8
 * development menu. Update does full work only every 0.1 s of unscaled time. On those ticks it
 * builds the whole canvas once through Ensure, as soon as the native GUI and a font are available.
 * It then reads the plugin's current snapshot and uses it to show, hide and fill each part. Button
 * and toggle callbacks forward to HuntApi and the spawn helpers. Cursor capture is kept in a
 * shared static flag that only Capture writes and that other code reads through CapturingInput and
 * FlowCapturing.
 */
using System;
using HuntMod.Core;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HuntMod.Runtime {
    internal sealed class HuntFlowUi : MonoBehaviour {
        /// <summary>
        /// How long the Active phase keeps showing the "started" line after hunters are released;
        /// with release at network time 100 the line shows while time is in [100, 105).
        /// </summary>
        private const double ActiveStartNoticeSeconds = 5.0;
        /// <summary>
        /// True while either this overlay or the evolution UI wants input; FlowCapturing reports
        /// only this overlay's own request.
        /// </summary>
        internal static bool CapturingInput => captureRequested || HuntEvolutionUi.Capturing;
        internal static bool FlowCapturing => captureRequested;
        /// <summary>
        /// Static, so the static accessors see the value written by Capture.
        /// </summary>
        private static bool captureRequested;
        internal static bool NativeWindowShowsCursor;
        private GameObject root, airportPanel, votePanel, menuPanel, notch;
        private TextMeshProUGUI airportText, voteTitle, voteInfo, prompt, score, menuText;
        private Button yes, no, closeMode, cannonButton, regressionButton;
        /// <summary>
        /// The index is cast to HuntPropKind in both Ensure and Update, so button i spawns kind i
        /// and is gated by that kind's prefab.
        /// </summary>
        private readonly Button[] propButtons = new Button[6];
        private Toggle airportToggle;
        private GameObject airportCheck;
        private Canvas canvas;
        private RectTransform passCard, otherModeRow;
        /// <summary>
        /// Reused buffers for GetWorldCorners, which fills bottom-left, top-left, top-right,
        /// bottom-right in that order; PositionAirport reads indices 0 and 3.
        /// </summary>
        private readonly Vector3[] cardCorners = new Vector3[4];
        private readonly Vector3[] otherCorners = new Vector3[4];
        /// <summary>
        /// The boarding pass whose card was last resolved; when the native instance changes,
        /// passCard and otherModeRow are looked up again.
        /// </summary>
        private BoardingPass pass;
        /// <summary>
        /// Previous refresh's boarding state, so the airport log note is written only on the
        /// transition from hidden to shown.
        /// </summary>
        private bool wasBoarding;
        /// <summary>
        /// Unscaled time before which PositionAirport will not search for the other mode row again.
        /// </summary>
        private float nextModeLook;
        private TMP_FontAsset font;
        /// <summary>
        /// F8 menu visibility; cleared by Hide, when the native result panel opens, after a
        /// successful spawn and after closing the mode.
        /// </summary>
        private bool menu;
        private float nextRefresh;

        private void Update() {
            HuntPlugin plugin = HuntApi.Plugin;
            // Leaving the room or disabling the plugin hides every part and drops cursor capture
            // before any key handling.
            if (plugin == null || !plugin.isActiveAndEnabled || !PhotonNetwork.InRoom) { Hide(); return; }
            // Checked every frame rather than only on refresh ticks, because GetKeyDown is true
            // for a single frame and would otherwise often be missed.
            if (Input.GetKeyDown(KeyCode.F8)) menu = !menu;
            // Between refreshes the last capture request is reasserted each frame, so the cursor
            // state holds while panels update ten times a second.
            if (Time.unscaledTime < nextRefresh) { Capture(captureRequested); return; }
            nextRefresh = Time.unscaledTime + .1f;
            // Until the native GUI and font exist nothing is built, and the next attempt comes on
            // the next refresh tick.
            if (!Ensure()) return;

            HuntSnapshot snapshot = plugin.CurrentView;
            bool host = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            // When Fresh is false the vote dialog stays hidden and the prompt reports a sync or
            // native problem instead of the phase text.
            bool fresh = plugin.Fresh;
            bool boardingOpen = GUIManager.instance != null && GUIManager.instance.boardingPass != null && GUIManager.instance.boardingPass.isOpen;
            airportPanel.SetActive(boardingOpen);
            bool active = snapshot != null && snapshot.Enabled;
            // Only the host can click the toggle; SetIsOnWithoutNotify mirrors the snapshot
            // without firing the listener that calls SetEnabled.
            airportToggle.interactable = host;
            airportToggle.SetIsOnWithoutNotify(active);
            airportCheck.SetActive(active);
            // Shows the flow-test label when the enabled mode is flow-only, otherwise a ready or
            // waiting label chosen by AdapterReady; non-hosts also get a host-only suffix.
            string mode = active && snapshot.FlowOnly ? "流程测试" : plugin.AdapterReady ? "完整玩法测试 · 单人可用" : "等待原生接口与武器模板就绪";
            Set(airportText, "猎人模式\n<size=65%><color=#B8B8BF>" + mode + (host ? "" : " · 仅房主可更改") + "</color></size>");
            // Re-sorted on every refresh so the overlay follows whatever sorting orders the native
            // canvases currently have.
            RaiseAboveNative();
            if (boardingOpen) {
                PositionAirport();
                if (!wasBoarding) plugin.Note("[hunt-ui] airport shown; host=" + host + " sorting=" + canvas.sortingOrder);
            }
            wasBoarding = boardingOpen;
            bool resultOpen = HuntResultPanel.NativeOpen;
            if (resultOpen) menu = false;
            // In full play a finished round hides the notch and prompt; in flow-only mode they
            // stay visible.
            bool finished = active && !snapshot.FlowOnly && snapshot.Phase == HuntPhase.Finished;
            notch.SetActive(active && !boardingOpen && !resultOpen && !finished);
            prompt.gameObject.SetActive(active && !boardingOpen && !resultOpen && !finished);
            // The vote dialog needs the voting phase, fresh data and no pause menu; the same flag
            // later drives cursor capture.
            bool modal = active && fresh && snapshot.Phase == HuntPhase.Voting && !GUIManager.InPauseMenu;
            votePanel.SetActive(modal);
            if (active) {
                Set(score, (snapshot.FlowOnly ? "流程测试  " : "") + HuntText.Scores(snapshot));
                // Notch width is the score text's preferred width plus 24 padding, clamped to
                // 300..1000; a preferred width of 500 gives 524, and one of 200 gives 300.
                float width = Mathf.Clamp(score.GetPreferredValues(score.text).x + 24f, 300f, 1000f);
                notch.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                // Me returns 0 when there is no local player; a null lookup shows the
                // waiting-for-sync role.
                HuntPlayer local = snapshot.Find(Me());
                string role = local == null ? "等待同步" : Role(local.Role);
                string message = snapshot.FlowOnly && snapshot.Phase != HuntPhase.Active ? "流程测试：当前不包含武器和伤害\n" : "";
                // A stale snapshot replaces every phase message; only the flow-test line placed
                // before it can remain.
                if (!fresh) message += "同步或原生接入异常，已解除本机禁锢";
                else if (snapshot.Phase == HuntPhase.AwaitingVote) {
                    // Only connected players count; for example, 3 connected with 2 loaded shows 2
                    // / 3.
                    int loaded = 0; int total = 0;
                    foreach (HuntPlayer candidate in snapshot.Players) if (candidate.Connected) { total++; if (candidate.Loaded) loaded++; }
                    message += $"已加载 {loaded} / {total}   " + (host ? "房主按 Y 开始投票" : "等待房主开始投票");
                }
                else if (snapshot.Phase == HuntPhase.HunterDelay) message += $"你是{role} · 猎人将在 {Math.Max(0, Math.Ceiling(snapshot.HuntersReleaseAt - PhotonNetwork.Time))} 秒后解禁";
                else if (snapshot.Phase == HuntPhase.Active) { if (PhotonNetwork.Time >= snapshot.HuntersReleaseAt && PhotonNetwork.Time - snapshot.HuntersReleaseAt < ActiveStartNoticeSeconds) message += "你是" + role + " · 已开始"; }
                else if (snapshot.Phase == HuntPhase.Suspended) message += "房主变更或流程异常，模式已暂停；房主可按 F8 关闭";
                else if (snapshot.Phase == HuntPhase.Lobby) message += (snapshot.FlowOnly ? "流程测试" : "完整玩法测试") + "已开启，进入海滩后开始";
                else if (snapshot.Phase == HuntPhase.Finished) message += HuntText.Winner(snapshot.Winner);
                else if (snapshot.Phase == HuntPhase.Voting) message += "等待投票结束";
                // Countdowns round up and never go below zero: release at 100.0 with network time
                // 97.2 shows 3 seconds. In the Active phase the message stays empty outside the
                // notice window.
                Set(prompt, message);
                // Set again after the text is known, so an empty message hides the prompt and
                // overrides the visibility set earlier.
                prompt.gameObject.SetActive(!boardingOpen && !resultOpen && !finished && !string.IsNullOrEmpty(message));
            }
            if (modal) {
                HuntPlayer me = snapshot.Find(Me());
                // The buttons stay visible but disabled for a player missing from the snapshot or
                // absent from EligibleVoters.
                bool eligible = me != null && snapshot.EligibleVoters.Contains(Me());
                yes.interactable = no.interactable = eligible;
                Set(voteTitle, "是否愿意成为猎人？");
                // An absent key in Votes means this actor has not voted yet.
                string personal = snapshot.Votes.TryGetValue(Me(), out bool value) ? (value ? "已选择：愿意" : "已选择：不愿意") : "请选择";
                // Progress compares recorded votes with eligible voters; the remaining time uses
                // the same round-up-and-clamp rule as the release countdown.
                Set(voteInfo, $"已投票 {snapshot.Votes.Count} / {snapshot.EligibleVoters.Count} · 剩余 {Math.Max(0, Math.Ceiling(snapshot.VoteClosesAt - PhotonNetwork.Time))} 秒\n{personal}");
            }
            menuPanel.SetActive(menu);
            closeMode.interactable = host && active;
            // Each spawn button needs the host, a running prop runtime and a resolved prefab for
            // its kind; the cannon and regression buttons also need SpecialNative.Ready.
            for (int i = 0; i < propButtons.Length; i++) propButtons[i].interactable = host && HuntPropRuntime.Running && HuntPropDefinitions.Prefab((HuntPropKind)i) != null;
            cannonButton.interactable = host && HuntPropRuntime.Running && SpecialNative.Ready && HuntSpecialDefinitions.Prefab(HuntSpecialKind.Cannon) != null;
            regressionButton.interactable = host && HuntPropRuntime.Running && SpecialNative.Ready && HuntSpecialDefinitions.Prefab(HuntSpecialKind.Regression) != null;
            Set(menuText, (active && snapshot.FlowOnly ? "猎人模式流程测试\n此入口不包含武器与战斗" : "猎人模式 · 完整玩法测试\n原猎人：第一栏猎刀，第二栏猎人吹箭筒\n伪猎人：仅保留猎刀") + "\n" + (plugin.LastMessage ?? "") + "\nF8 关闭此窗口");
            // Capture while the vote dialog or menu is open; Update's early-return path keeps
            // reusing this value between refreshes.
            Capture(modal || menu);
        }
        private static int Me() => PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
        private static string Role(HuntRole role) => HuntText.Role(role);
        /// <summary>
        /// Assigns only when the text differs, so identical text is not re-laid out on every
        /// refresh.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string text) { if (label.text != text) label.text = text; }

        /// <summary>
        /// Builds the overlay once, and a non-null root marks it as built. A false return leaves
        /// nothing built, so a later refresh retries.
        /// </summary>
        private bool Ensure() {
            if (root != null) return true;
            // Waits for the native GUI and its interact prompt text before resolving a font or
            // creating anything.
            if (GUIManager.instance == null || GUIManager.instance.interactPromptText == null) return false;
            font = HuntUiFont.Resolve();
            if (font == null) return false;
            // A separate overlay canvas with its own raycaster, so its buttons receive clicks
            // independently of the native canvases.
            root = new GameObject("HuntMod_FlowUi", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Keep the custom canvas above every native boarding/result page.
            canvas.sortingOrder = 10020;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            // Scales from a 1080p reference that weighs width and height equally, so all pixel
            // sizes below are in 1080p units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            BuildAirportToggle();

            // The vote panel is centred at 56% of screen height.
            votePanel = Panel("Vote", new Vector2(.5f, .56f), new Vector2(620, 250), new Vector2(.5f, .5f));
            voteTitle = Label(votePanel.transform, "Question", new Vector2(0, 83), new Vector2(590, 50), 32);
            voteInfo = Label(votePanel.transform, "Progress", new Vector2(0, 18), new Vector2(590, 90), 26);
            yes = Button(votePanel.transform, "Yes", new Vector2(-145, -78), new Vector2(230, 50), "愿意", () => HuntApi.Vote(true));
            no = Button(votePanel.transform, "No", new Vector2(145, -78), new Vector2(230, 50), "不愿意", () => HuntApi.Vote(false));

            // Tiny native-style top notch: score remains visible during gameplay.
            notch = Panel("Score", new Vector2(.5f, 1), new Vector2(540, 48), new Vector2(.5f, 1));
            notch.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -6);
            score = Label(notch.transform, "ScoreText", Vector2.zero, new Vector2(980, 46), 28);
            // Anchors and pivot at top centre, so the score text hangs down from the notch's top
            // edge.
            score.rectTransform.anchorMin = score.rectTransform.anchorMax = score.rectTransform.pivot = new Vector2(.5f, 1);

            prompt = Label(root.transform, "State", new Vector2(0, 0), new Vector2(1100, 110), 28);
            // The prompt is centred at 72% of screen height, above the vote panel.
            prompt.rectTransform.anchorMin = prompt.rectTransform.anchorMax = new Vector2(.5f, .72f);

            menuPanel = Panel("DevelopmentMenu", new Vector2(.5f, .5f), new Vector2(720, 620), new Vector2(.5f, .5f));
            menuText = Label(menuPanel.transform, "Description", new Vector2(0, 190), new Vector2(680, 210), 24);
            Label(menuPanel.transform, "PropTests", new Vector2(0, 65), new Vector2(680, 40), 24, "道具测试 · 仅房主生成 · 球对所有阵营生效");
            for (int i = 0; i < propButtons.Length; i++) {
                var kind = (HuntPropKind)i;
                // Two columns, even indices on the left and odd on the right, with rows 70 apart;
                // index 3 lands at (165, -60). kind is a per-iteration copy, so each lambda spawns
                // its own kind, and the menu closes only when the spawn succeeds.
                propButtons[i] = Button(menuPanel.transform, "Spawn" + kind, new Vector2(i % 2 == 0 ? -165 : 165, 10 - i / 2 * 70), new Vector2(300, 52), PropRules.Name(kind), () => { if (HuntPropDefinitions.SpawnForHost(kind)) menu = false; });
            }
            cannonButton = Button(menuPanel.transform, "SpawnCannon", new Vector2(-165, -200), new Vector2(300, 52), "意大利炮", () => { if (HuntSpecialDefinitions.SpawnForHost(HuntSpecialKind.Cannon)) menu = false; });
            regressionButton = Button(menuPanel.transform, "SpawnRegression", new Vector2(165, -200), new Vector2(300, 52), "回归性原理", () => { if (HuntSpecialDefinitions.SpawnForHost(HuntSpecialKind.Regression)) menu = false; });
            // The menu closes whether or not SetEnabled accepts the request.
            closeMode = Button(menuPanel.transform, "Stop", new Vector2(0, -250), new Vector2(400, 52), "关闭猎人模式", () => { HuntApi.SetEnabled(false); menu = false; });

            // Every part starts hidden, and Update turns parts on as the state requires.
            airportPanel.SetActive(false); votePanel.SetActive(false); menuPanel.SetActive(false); notch.SetActive(false); prompt.gameObject.SetActive(false);
            return true;
        }

        private void BuildAirportToggle() {
            // The panel itself owns the toggle, so the whole caption and ticking
            // box are clickable.
            airportPanel = Panel("AirportFlowToggle", new Vector2(.5f, .5f), new Vector2(590, 78), new Vector2(.5f, 1));
            var cardBackground = airportPanel.GetComponent<Image>();
            // The clear image still receives raycasts, so the whole panel area stays clickable
            // while only the box and caption are visible.
            cardBackground.color = Color.clear;
            airportToggle = airportPanel.AddComponent<Toggle>();
            airportToggle.transition = Selectable.Transition.ColorTint;

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Outline));
            box.transform.SetParent(airportPanel.transform, false);
            RectTransform boxRect = box.GetComponent<RectTransform>();
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0, .5f); boxRect.sizeDelta = new Vector2(48, 48); boxRect.anchoredPosition = new Vector2(26, 0);
            // The box and tick ignore raycasts, so clicks reach the panel's toggle.
            Image boxImage = box.GetComponent<Image>(); boxImage.color = new Color(.88f, .88f, .91f, 1f); boxImage.raycastTarget = false;
            Outline outline = box.GetComponent<Outline>(); outline.effectColor = new Color(.2f, .26f, .48f, 1f); outline.effectDistance = new Vector2(2, -2);
            airportToggle.targetGraphic = boxImage;

            airportCheck = new GameObject("Check", typeof(RectTransform)); airportCheck.transform.SetParent(box.transform, false);
            // The check stretches over the box. Toggle.graphic is never assigned, so this object's
            // active state shows the ticked state and is set by Update and the listener.
            RectTransform checkRect = airportCheck.GetComponent<RectTransform>(); checkRect.anchorMin = Vector2.zero; checkRect.anchorMax = Vector2.one; checkRect.offsetMin = checkRect.offsetMax = Vector2.zero;

            // Use a native toggle's tick sprite when available; otherwise draw
            // the tick from two bars.
            Sprite nativeTick = null;
            // Takes the first sprite found on another toggle's graphic; FindObjectsOfTypeAll also
            // returns inactive objects and loaded assets.
            foreach (Toggle native in Resources.FindObjectsOfTypeAll<Toggle>()) if (native != airportToggle && native.graphic is Image image && image.sprite != null) { nativeTick = image.sprite; break; }
            if (nativeTick != null) {
                Image tick = airportCheck.AddComponent<Image>(); tick.sprite = nativeTick; tick.preserveAspect = true; tick.color = new Color(.10f, .23f, .72f, 1f); tick.raycastTarget = false;
                checkRect.offsetMin = new Vector2(5, 5); checkRect.offsetMax = new Vector2(-5, -5);
            } else {
                // Two rotated bars form the tick: a short arm at 42° and a long one at -40°.
                TickArm(new Vector2(-9, -1), new Vector2(8, 22), 42); TickArm(new Vector2(6, 5), new Vector2(8, 36), -40);
            }

            airportText = Label(airportPanel.transform, "Caption", new Vector2(72, 0), new Vector2(510, 76), 30);
            airportText.alignment = TextAlignmentOptions.MidlineLeft;
            airportText.rectTransform.anchorMin = airportText.rectTransform.anchorMax = new Vector2(0, .5f); airportText.rectTransform.pivot = new Vector2(0, .5f);
            // After asking HuntApi to change the mode, the toggle is reset to the state HuntApi
            // reports, so a rejected request snaps back without firing this listener again.
            airportToggle.onValueChanged.AddListener(value => {
                bool accepted = HuntApi.SetEnabled(value);
                HuntSnapshot state = HuntApi.State; bool actual = state != null && state.Enabled;
                airportToggle.SetIsOnWithoutNotify(actual); airportCheck.SetActive(actual);
                if (HuntApi.Plugin != null) HuntApi.Plugin.Note("[hunt-ui] airport toggle requested=" + value + " accepted=" + accepted + " actual=" + actual + " result=" + HuntApi.LastMessage);
            });
        }
        /// <summary>
        /// Adds one bar of the fallback tick, centred on the check area and rotated about its
        /// centre.
        /// </summary>
        private void TickArm(Vector2 position, Vector2 size, float angle) {
            GameObject arm = new GameObject("TickArm", typeof(RectTransform), typeof(Image)); arm.transform.SetParent(airportCheck.transform, false);
            RectTransform rect = arm.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f); rect.sizeDelta = size; rect.anchoredPosition = position; rect.localEulerAngles = new Vector3(0, 0, angle);
            Image image = arm.GetComponent<Image>(); image.color = new Color(.10f, .23f, .72f, 1f); image.raycastTarget = false;
        }

        // The native boarding page is a nested Canvas. Overlay sorting is global,
        // so sort ours just above that nested native sheet.
        private void RaiseAboveNative() {
            // Starts at 10000 and ignores native canvases at 29880 or above. The result is 20
            // above the highest counted canvas, capped at 29900: natives at 50 and 10300 give
            // 10320, and none above 10000 gives 10020.
            int highest = 10000;
            if (GUIManager.instance != null) foreach (Canvas native in GUIManager.instance.GetComponentsInChildren<Canvas>(true)) if (native != canvas && native.sortingOrder < 29880) highest = Math.Max(highest, native.sortingOrder);
            canvas.sortingOrder = Math.Min(29900, highest + 20);
        }

        // Presentation only: read the native scaled page and move our panel just
        // below it, aligned with its mode rows.
        private void PositionAirport() {
            BoardingPass currentPass = GUIManager.instance.boardingPass;
            // Re-resolves the card when the pass instance changes, preferring a child named Panel
            // and falling back to the ascent description's rect.
            if (currentPass != pass || passCard == null) {
                pass = currentPass;
                passCard = currentPass.transform.Find("Panel") as RectTransform;
                if (passCard == null && currentPass.ascentDesc != null) passCard = currentPass.ascentDesc.rectTransform;
                otherModeRow = null; nextModeLook = 0f;
            }
            // With no card found, the panel keeps its last position.
            if (passCard == null) return;
            passCard.GetWorldCorners(cardCorners);
            RectTransform rootRect = (RectTransform)root.transform;
            // The card's bottom corners are converted into root-local space, which shares its
            // origin with the centre-anchored panel's anchoredPosition.
            Vector3 bottomLeft = rootRect.InverseTransformPoint(cardCorners[0]);
            Vector3 bottomRight = rootRect.InverseTransformPoint(cardCorners[3]);
            // The width is floored at 400, so a collapsed card still gives a usable layout.
            float nativeWidth = Mathf.Max(400, bottomRight.x - bottomLeft.x);
            float standardHeight = 78f;
            // The search by name runs at most once a second, and only until the row is found.
            if (otherModeRow == null && Time.unscaledTime >= nextModeLook) {
                nextModeLook = Time.unscaledTime + 1f;
                GameObject ascent = GameObject.Find("FA_Apocalypse");
                if (ascent != null) otherModeRow = ascent.GetComponent<RectTransform>();
            }
            RectTransform rect = airportPanel.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(Mathf.Min(590, nativeWidth), standardHeight);
            // The left edge sits 10% of the card width in from the card's left edge, plus half the
            // panel width for the centre pivot. For a card from -600 to 600 with panel width 590:
            // x = -600 + 120 + 295 = -185.
            float x = bottomLeft.x + nativeWidth * .1f + rect.sizeDelta.x * .5f;
            // With the pivot at the top, the panel hangs 16 below the card, or 16 below the other
            // mode row when that row is visible and lower.
            float preferredY = bottomLeft.y - 16f;
            if (otherModeRow != null && otherModeRow.gameObject.activeInHierarchy) {
                otherModeRow.GetWorldCorners(otherCorners);
                preferredY = Mathf.Min(preferredY, rootRect.InverseTransformPoint(otherCorners[0]).y - 16f);
            }
            // Keeps the panel's bottom at least 24 above the screen edge; with a root height of
            // 1080, y is at least -540 + 78 + 24 = -438.
            float y = Mathf.Max(-rootRect.rect.height * .5f + standardHeight + 24f, preferredY);
            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Creates a dark translucent panel under root. Every panel except the one named Score
        /// blocks raycasts, so the notch does not catch clicks.
        /// </summary>
        private GameObject Panel(string name, Vector2 anchor, Vector2 size, Vector2 pivot) {
            GameObject g = new GameObject(name, typeof(RectTransform), typeof(Image)); g.transform.SetParent(root.transform, false);
            RectTransform r = g.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = anchor; r.pivot = pivot; r.sizeDelta = size;
            Image image = g.GetComponent<Image>(); image.color = new Color(.025f, .035f, .06f, .82f); image.raycastTarget = name != "Score"; return g;
        }
        private TextMeshProUGUI Label(Transform parent, string name, Vector2 pos, Vector2 size, int fontSize, string text = "") {
            GameObject g = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)); g.transform.SetParent(parent, false);
            TextMeshProUGUI t = g.GetComponent<TextMeshProUGUI>(); t.font = font; HuntUiFont.Register(t);
            // Labels never block raycasts, leaving clicks to the panel or button beneath them.
            t.fontSize = fontSize; t.alignment = TextAlignmentOptions.Center; t.color = Color.white; t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.Normal; t.text = text;
            RectTransform r = t.rectTransform; r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f); r.sizeDelta = size; r.anchoredPosition = pos; return t;
        }

        private Button Button(Transform parent, string name, Vector2 pos, Vector2 size, string text, UnityEngine.Events.UnityAction click) {
            GameObject g = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)); g.transform.SetParent(parent, false);
            RectTransform r = g.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f); r.sizeDelta = size; r.anchoredPosition = pos;
            Image image = g.GetComponent<Image>(); image.color = new Color(.12f, .32f, .67f, .95f); Button b = g.GetComponent<Button>(); b.targetGraphic = image;
            b.onClick.AddListener(click);
            // The caption label fills the button at the fixed size 26.
            Label(g.transform, "Text", Vector2.zero, size, 26, text); return b;
        }

        /// <summary>
        /// The only writer of captureRequested; it passes the same value to HuntUiCursor under the
        /// Flow intent.
        /// </summary>
        private void Capture(bool value) {
            captureRequested = value;
            HuntUiCursor.Set(HuntUiCursor.Intent.Flow, value);
        }

        /// <summary>
        /// The menu and capture are reset whether or not the parts exist; parts are hidden only
        /// once built.
        /// </summary>
        private void Hide() {
            menu = false; Capture(false);
            if (root != null) { airportPanel.SetActive(false); votePanel.SetActive(false); menuPanel.SetActive(false); notch.SetActive(false); prompt.gameObject.SetActive(false); }
        }
        private void OnDisable() { Hide(); }
        /// <summary>
        /// Releases capture before destroying the canvas, so the shared static flag does not stay
        /// set after this component is gone.
        /// </summary>
        private void OnDestroy() { Capture(false); if (root != null) Destroy(root); }
    }
}
