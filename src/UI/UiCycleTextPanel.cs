/*
 * Shows each string of a serialized list in turn on one bound text element, switching every
 * Interval seconds. After the last string it wraps back to the first. The loop starts from Init
 * and never exits on its own.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace Obriren.UI
{
    public class UiCycleTextPanel : UiBase
    {
        [SerializeField]
        private List<string> _stringList = new List<string>();
        [SerializeField]
        private float Interval = 2f;

        private enum TextList
        {
            Text
        }

        public override async Task<bool> Init()
        {
            if (!await base.Init())
            {
                return false;
            }

            BindText(typeof(TextList));

            StartCoroutine(TextCycleCoroutine());

            return true;
        }

        private IEnumerator TextCycleCoroutine()
        {
            var index = 0;

            while (true)
            {
                // The list needs at least one string. With an empty list the index lookup throws
                // before the modulo is reached.
                GetText(TextList.Text).text = _stringList[index];
                index++;
                // The modulo wraps the counter, so with three strings the shown index runs 0, 1,
                // 2, 0, 1, and so on.
                index %= _stringList.Count;
                yield return new WaitForSeconds(Interval);
            }
        }
    }
}
