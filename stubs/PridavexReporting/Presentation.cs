// Stand-in for the VSA reporting framework's view side (Pridavex.AppFoundation.Presentation): the dialog's
// controls. Written from the calls of AddEditWebDialogs only.
namespace Pridavex.AppFoundation.Presentation
{
    using Pridavex.AppFoundation.Common;

    public class ViewField : NamedItem
    {
        public bool disabled;
    }

    public class ViewDateTimeField : ViewField { }

    public class ViewIntegerField : ViewField { }

    public class ViewControls : NamedList<ViewField> { }
}
