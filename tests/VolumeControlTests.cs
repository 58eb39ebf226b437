/*
 * Drives VolumeControl without a window by painting into an offscreen bitmap and feeding it
 * synthetic mouse events. It checks the default levels, how setting Params changes the fields that
 * come back, and how dragging the handles moves the levels.
 */
using System.Drawing;
using System.Windows.Forms;
using PELVELIX;
using Xunit;

public class VolumeControlTests
{
    /// <summary>
    /// Subclassing gives access to the protected OnPaint and mouse handlers.
    /// </summary>
    class DraggedVolumeControl : VolumeControl
    {
        public DraggedVolumeControl()
        {
            Size = new Size(300, 200);
            Repaint();
        }

        // Hit tests use the bounds of the latest paint.
        void Repaint()
        {
            using (var bmp = new Bitmap(Width, Height))
            using (var g = Graphics.FromImage(bmp))
                OnPaint(new PaintEventArgs(g, ClientRectangle));
        }

        public void Drag(int x, int y, int toY)
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, x, toY, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, toY, 0));
            // Repainting after each drag refreshes the bounds that the next drag hits.
            Repaint();
        }
    }

    [Fact]
    public void DefaultsParamsAndDrags()
    {
        using (var vc = new DraggedVolumeControl())
        {
            Assert.Equal(new[] { 60, 100, 39, 100 }, new[] { vc.A, vc.B, vc.Min, vc.Max });

            vc.Params = new AGCParameters { A = 50, B = 90, min = 45, max = 95, type = 3, speed = 7 };
            var p = vc.Params;
            // Type 3 comes back as No_AGC, and speed 7 comes back as 100.
            Assert.Equal(new[] { 50, 90, 45, 95, AGCType.No_AGC, 100 }, new[] { p.A, p.B, p.min, p.max, p.type, p.speed });
            // Restoring the defaults puts the handles back where the drag coordinates below expect
            // them.
            vc.Params = new AGCParameters { A = 60, B = 100, min = 39, max = 100 };

            // Height 200: level 60 is at y 122, and y 100 is level 70.
            vc.Drag(60, 122, 100);
            Assert.Equal(70, vc.A);
            vc.Drag(60, 100, 5);
            // A is not held to Max: dragging it to y 5 gives 105.
            Assert.Equal(105, vc.A);

            // Min's bar (level 39, y 170) dragged to the top stops at max.
            vc.Drag(260, 170, 20);
            Assert.Equal(100, vc.Min);
        }
    }
}
