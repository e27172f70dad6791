/*
 * Checks by reflection that each static non-public Bitmap property of MathComponent.ResourceA
 * returns a Bitmap, and that there are exactly 17 of them.
 */
using System.Drawing;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class ResourceATests
    {
        [Fact]
        public void EveryBitmapPropertyReturnsABitmap()
        {
            PropertyInfo[] props = typeof(MathComponent.ResourceA).GetProperties(BindingFlags.Static | BindingFlags.NonPublic);
            int n = 0;
            foreach (PropertyInfo p in props)
            {
                if (p.PropertyType == typeof(Bitmap))
                {
                    Assert.IsType<Bitmap>(p.GetValue(null));
                    n++;
                }
            }
            // Zero matches, or any other count, fails the test.
            Assert.Equal(17, n);
        }
    }
}
