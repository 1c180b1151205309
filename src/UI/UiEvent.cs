namespace Obriren.UI
{
    /// <summary>
    /// Which UiEventHandler callback BindEvent adds the action to.
    /// </summary>
    public enum UiEvent
    {
        Click,
        PointerEnter,
        PointerExit,
        Select,
    }
}
