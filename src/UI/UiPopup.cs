/*
 * Base popup: after UiBase.Init succeeds, it calls UiManager.SetCanvas with this object and true,
 * then reports success.
 */
using System.Threading.Tasks;

namespace Obriren.UI
{
    public class UiPopup : UiBase
    {
        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
            {
                return false;
            }

            UiManager.Instance.SetCanvas(gameObject, true);

            return true;
        }
    }
}
