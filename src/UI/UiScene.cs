/*
 * Base for scene-level UI: after UiBase setup succeeds, it registers its own GameObject with
 * UiManager through SetCanvas with false as the second argument.
 */
using System.Threading.Tasks;

namespace Obriren.UI
{
    public class UiScene : UiBase
    {
        #region 초기화 메서드

        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
                return false;

            // Runs only after base initialization returned true, so a failed setup never reaches
            // the canvas call.
            UiManager.Instance.SetCanvas(gameObject, false);

            return true;
        }

        #endregion
    }
}
