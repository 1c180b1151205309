// Stand-in for DOTween's extension methods: tween settings and control (SetEase, SetDelay, OnComplete,
// Kill, WaitForCompletion...) and the shortcuts the project calls on CanvasGroup, Graphic / TMP text,
// SpriteRenderer, Transform and RectTransform.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    /// <summary>
    /// Each setter writes its field with no checks. A null tween throws here, where DOTween returns
    /// it unchanged. SetLoops, SetDelay and SetRelative still change a tween that has already
    /// started, where DOTween ignores them.
    /// </summary>
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.EaseType = ease == Ease.Unset ? Ease.OutQuad : ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.Delay = delay; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.Loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.LoopKind = loopType; return t.SetLoops(loops); }
        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween { t.IsRelative = isRelative; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.IgnoreTimeScale = isIndependentUpdate; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween { t.AutoKill = autoKillOnCompletion; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        /// <summary>Kills the tween when the GameObject is destroyed.</summary>
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween { t.Link = gameObject; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.OnStartCallback = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.OnUpdateCallback = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.OnCompleteCallback = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.OnKillCallback = action; return t; }
    }

    public static class TweenExtensions
    {
        public static bool IsActive(this Tween t) => t != null && t.Active;
        public static bool IsPlaying(this Tween t) => t != null && t.Active && t.Playing && !t.Completed;
        public static bool IsComplete(this Tween t) => t != null && t.Completed;
        public static T Play<T>(this T t) where T : Tween { if (t != null && t.Active && !t.Sequenced) t.Playing = true; return t; }
        public static T Pause<T>(this T t) where T : Tween { if (t != null && t.Active && !t.Sequenced) t.Playing = false; return t; }

        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.Active || t.Sequenced) return;
            if (complete) t.Complete();
            t.DoKill();
        }

        /// <summary>Jumps to the end (callbacks fire); killed then if auto-kill is on.</summary>
        public static void Complete(this Tween t)
        {
            if (t == null || !t.Active || t.Sequenced || t.Completed || t.Loops < 0) return;
            // Jumping a sequence to its end runs every inserted callback not yet reached.
            // DOTween's Complete() skips a sequence's internal callbacks unless withCallbacks is
            // true.
            t.Elapsed = t.FullDuration;
            t.Goto(t.Elapsed);
            if (t.AutoKill) t.DoKill();
        }

        public static void Restart(this Tween t)
        {
            if (t == null || !t.Active || t.Sequenced) return;
            t.Rewind();
            t.Elapsed = 0f;
            t.Completed = false;
            t.Playing = true;
        }

        /// <summary>A yield instruction that waits until the tween completes or is killed.</summary>
        public static CustomYieldInstruction WaitForCompletion(this Tween t) => new WaitForTween(t);
    }

    public static class ShortcutExtensions
    {
        private static Tweener Float(object target, DOGetter<float> get, DOSetter<float> set, float end, float duration) =>
            new TweenerCore<float>(get, set, end, duration, (a, b, e) => a + (b - a) * e, (a, b) => a + b).SetTarget(target);

        private static Tweener Vector3Tween(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float duration) =>
            new TweenerCore<Vector3>(get, set, end, duration, Vector3.LerpUnclamped, (a, b) => a + b).SetTarget(target);

        private static Tweener Vector2Tween(object target, DOGetter<Vector2> get, DOSetter<Vector2> set, Vector2 end, float duration) =>
            new TweenerCore<Vector2>(get, set, end, duration, Vector2.LerpUnclamped, (a, b) => a + b).SetTarget(target);

        private static Tweener Colour(object target, DOGetter<Color> get, DOSetter<Color> set, Color end, float duration) =>
            new TweenerCore<Color>(get, set, end, duration, (a, b, e) => a + (b - a) * e, (a, b) => a + b).SetTarget(target);

        private static Color WithAlpha(Color c, float a) { c.a = a; return c; }

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            Float(target, () => target.alpha, v => target.alpha = v, endValue, duration);

        public static Tweener DOFade(this Graphic target, float endValue, float duration) =>
            Float(target, () => target.color.a, v => target.color = WithAlpha(target.color, v), endValue, duration);

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration) =>
            Float(target, () => target.color.a, v => target.color = WithAlpha(target.color, v), endValue, duration);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration) =>
            Colour(target, () => target.color, v => target.color = v, endValue, duration);

        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration) =>
            Colour(target, () => target.color, v => target.color = v, endValue, duration);

        /// <summary>
        /// The snapping argument is ignored here and in the other move and anchor shortcuts.
        /// DOTween rounds the tweened values to whole numbers when it is true.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector3Tween(target, () => target.position, v => target.position = v, endValue, duration);

        public static Tweener DOMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.position.x, v => target.position = new Vector3(v, target.position.y, target.position.z), endValue, duration);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.position.y, v => target.position = new Vector3(target.position.x, v, target.position.z), endValue, duration);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector3Tween(target, () => target.localPosition, v => target.localPosition = v, endValue, duration);

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.localPosition.y, v => target.localPosition = new Vector3(target.localPosition.x, v, target.localPosition.z), endValue, duration);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            Vector3Tween(target, () => target.localScale, v => target.localScale = v, endValue, duration);

        public static Tweener DOScale(this Transform target, float endValue, float duration) => target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Vector2Tween(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration);

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            Float(target, () => target.anchoredPosition.y, v => target.anchoredPosition = new Vector2(target.anchoredPosition.x, v), endValue, duration);

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}
