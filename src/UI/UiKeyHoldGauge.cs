/*
 * Shows a fill gauge with an animated key icon on a UiBase element. Init waits for the base setup
 * and binds the two images named by the enum. It then colours the gauge, empties it and starts a
 * coroutine that cycles the key sprites. Disabling the object stops that loop, and enabling it
 * after Init starts the loop again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Obriren.UI
{
    public class UiKeyHoldGauge : UiBase
    {
        
        
        /// <summary>
        /// The members name the two images that Init binds and are passed to GetImage.
        /// </summary>
        enum ImageList
        {
            GaugeImage = 0,
            KeyImage = 1,
        }
        
        [SerializeField] private Color _gaugeColor = Color.green;
        [SerializeField] private List<Sprite> _keyImages = new List<Sprite>();
        [SerializeField] private float _frameInterval = 0.5f;
        private Coroutine _keyAnimation;
        
        public override async Task<bool> Init()
        {
            if(await base.Init() == false)
            {
                return false;
            }
            BindImage(typeof(ImageList));
            GetImage(ImageList.GaugeImage).color = _gaugeColor;
            // The gauge starts empty, and callers then move it with SetGauge.
            SetGauge(0);
            _keyAnimation = StartCoroutine(KeyAnimation());
            return true;
        }
        
        public void SetGauge(float value)
        {
            // Unity clamps fillAmount to between 0 and 1, so for example 0.5 shows half the gauge.
            GetImage(ImageList.GaugeImage).fillAmount = value;
        }

        private IEnumerator KeyAnimation()
        {
            // With no sprites the coroutine ends at once and leaves the key image as it is.
            if (_keyImages.Count == 0) yield break;
            
            var index = 0;
            GetImage(ImageList.KeyImage).sprite = _keyImages[index];
            while (true)
            {
                GetImage(ImageList.KeyImage).sprite = _keyImages[index];
                // With three sprites the index runs 0, 1, 2, 0, and so on.
                index = (index + 1) % _keyImages.Count;
                // This uses scaled time, so a 0.5 interval gives two sprite changes per second.
                yield return new WaitForSeconds(_frameInterval);
            }
        }
        
        public  void SetVisible(bool value)
        {
            // Deactivating the object fires OnDisable, which stops the animation, and reactivating
            // it fires OnEnable.
            gameObject.SetActive(value);
        }
        
        /// <summary>
        /// Once Init has started the animation, showing the gauge again restarts it.
        /// </summary>
        private void OnEnable()
        {
            if (_keyAnimation != null)
            {
                // The new coroutine starts its index at 0, so the animation always begins again
                // from the first sprite.
                _keyAnimation = StartCoroutine(KeyAnimation());
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (_keyAnimation != null)
            {
                // The reference is kept after stopping, so OnEnable can still see that Init ran.
                StopCoroutine(_keyAnimation);
            }
        }
        
    }
}
