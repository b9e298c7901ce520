// Stand-in for LiveSplit's component interface (LiveSplit.Core; LiveSplit is the host and is not rebuilt here):
// only the members that the LSS Auto-Upload component uses, and a timer component for its precision probe.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using LiveSplit.Model;

namespace LiveSplit.UI
{
    public interface IInvalidator { }

    public enum LayoutMode { Vertical, Horizontal }

    public class Layout
    {
        public IList<object> Components { get; } = new List<object>();
    }
}

namespace LiveSplit.UI.Components
{
    public enum ComponentCategory { Other }

    public interface IComponent : IDisposable
    {
        string ComponentName { get; }
        float HorizontalWidth { get; }
        float MinimumHeight { get; }
        float VerticalHeight { get; }
        float MinimumWidth { get; }
        float PaddingTop { get; }
        float PaddingBottom { get; }
        float PaddingLeft { get; }
        float PaddingRight { get; }
        IDictionary<string, Action> ContextMenuControls { get; }
        void DrawHorizontal(Graphics g, LiveSplitState state, float height, Region clipRegion);
        void DrawVertical(Graphics g, LiveSplitState state, float width, Region clipRegion);
        Control GetSettingsControl(LayoutMode mode);
        XmlNode GetSettings(XmlDocument document);
        void SetSettings(XmlNode settings);
        void Update(IInvalidator invalidator, LiveSplitState state, float width, float height, LayoutMode mode);
    }

    public interface IComponentFactory
    {
        string ComponentName { get; }
        string Description { get; }
        ComponentCategory Category { get; }
        IComponent Create(LiveSplitState state);
    }

    // LiveSplit finds a component's factory through this assembly attribute.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ComponentFactoryAttribute : Attribute
    {
        public Type ComponentFactoryClassType { get; }

        public ComponentFactoryAttribute(Type componentFactoryClassType)
        {
            ComponentFactoryClassType = componentFactoryClassType;
        }
    }

    // LiveSplit's timer component, as a layout holds it; Accuracy is its format token (".23" = hundredths).
    public class Timer
    {
        public TimerSettings Settings { get; } = new TimerSettings();
    }

    public class TimerSettings
    {
        public string Accuracy { get; set; }
    }
}
