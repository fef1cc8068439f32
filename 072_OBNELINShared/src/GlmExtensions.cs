using GlmSharp;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Shared
{
    public static class GlmExtensions
    {
        public static BindablePoint ToBindablePoint(this dvec3 value) => new BindablePoint(value.x, value.y, value.z);

        public static BindablePoint ToBindablePoint(this dvec2 value) => new BindablePoint(value.x, value.y, 0);
    }
}
