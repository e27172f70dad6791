// Stand-in for the program's designer namespace LimnorDesigner.Event: the handler methods of web
// events.
namespace LimnorDesigner.Event
{
    /// <summary>A handler method of a web event that runs in the browser.</summary>
    public class WebClientEventHandlerMethod : MethodClass
    {
        public WebClientEventHandlerMethod(ClassPointer owner) : base(owner)
        {
        }
    }

    /// <summary>A handler method of a web event whose actions run on the server.</summary>
    public class WebClientEventHandlerMethodServerActions : WebClientEventHandlerMethod
    {
        public WebClientEventHandlerMethodServerActions(ClassPointer owner) : base(owner)
        {
        }
        protected internal override bool RunsAtServer { get { return true; } }
    }
}
