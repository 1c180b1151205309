namespace Obriren.UI
{
    /// <summary>
    /// Which UiEventHandler callback BindEvent adds to; Drag, BeginDrag and EndDrag take the
    /// event-data action, the others the plain action.
    /// </summary>
    public enum UiEvent
    {
        Click,
        Pressed,
        PointerDown,
        PointerUp,
        PointerEnter,
        PointerExit,
        Select,
        Deselect,
        Drag,
        BeginDrag,
        EndDrag,
    }
}
