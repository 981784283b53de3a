namespace codelanguage;

/// <summary>
/// Canvas that honors RenderAction by invoking it inside OnRender.
/// </summary>
public class DrawingCanvas : System.Windows.Controls.Canvas
{
    public System.Action<System.Windows.Media.DrawingContext>? RenderAction;

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);
        RenderAction?.Invoke(dc);
    }
}
