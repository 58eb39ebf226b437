/*
 * Draws an editable level graph on a panel. A and B are points on two vertical columns joined by a
 * line, and min and max are horizontal limits on the right-hand column, all on one vertical scale
 * from 35 to 105 that YLogicaltoPhysical and YPhysicaltoLogical map to and from pixels. Mouse
 * handling cycles between two states: MouseDown hit-tests the handle rectangles and swaps the
 * hover handler for a drag handler that writes clamped values straight into the fields, and
 * MouseUp swaps them back. OnPaint rebuilds the handle rectangles with updateBounds before
 * drawing, so hit tests use the geometry of the latest paint, or the constructor's before the
 * first one. Params converts the four levels to and from AGCParameters.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PELVELIX
{
    public class VolumeControl : Panel
    {
        /// <summary>
        /// Hit areas rebuilt by updateBounds. MinBounds and MaxBounds are strips 10 pixels high
        /// that run from 10 pixels right of the B column to the right frame line; ABounds and
        /// BBounds are 10x10 squares centred on the two points.
        /// </summary>
        private Rectangle MinBounds;
        private Rectangle ABounds;
        private Rectangle BBounds;
        private Rectangle MaxBounds;

        /// <summary>
        /// Pixel gaps shared by every instance: GraphMargin lies between the control edge and the
        /// plot frame, EdgeMargin between the frame and each point column. Changing either moves
        /// the drawing and hit areas of all instances at their next paint.
        /// </summary>
        public static int GraphMargin = 20;
        public static int EdgeMargin = 40;

        /// <summary>
        /// Hidden from the designer and not serialized. The getter packs the current levels with a
        /// fixed type of No_AGC and speed 100. The setter copies only A, B, max and min through the
        /// properties, so the caller's type and speed are dropped, nothing is clamped, and four
        /// repaints are requested.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public AGCParameters Params
        {
            get
            {
                return new AGCParameters()
                {
                    A = A,
                    B = B,
                    max = Max,
                    min = Min,
                    type = AGCType.No_AGC,
                    speed = 100,
                };
            }
            set
            {
                A = value.A;
                B = value.B;
                Max = value.max;
                Min = value.min;
            }
        }

        /// <summary>
        /// Drawn centred along the top edge; null is drawn as an empty string.
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Level of the left point, drawn on the column labelled 60 on the input axis. This setter
        /// does not clamp; only dragging keeps the value within GraphMin..GraphMax.
        /// </summary>
        public int A
        {
            get
            {
                return _A;
            }
            set
            {
                _A = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Level of the right point, drawn on the column labelled 100. Like A, it is not clamped
        /// when set here.
        /// </summary>
        public int B
        {
           get
            {
                return _B;
            }
            set
            {
                _B = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Half a handle's size, so point squares are 10 pixels on a side and the min and max
        /// strips are 10 pixels high.
        /// </summary>
        private static int BoundMargin = 5;

        /// <summary>
        /// Levels at or below OffThreshold are labelled Off, and a grey line marks this level on
        /// the plot.
        /// </summary>
        private static int OffThreshold = 38;
        /// <summary>
        /// GraphMin and GraphMax are the levels at the bottom and top frame lines, and every drag
        /// clamps to them.
        /// </summary>
        private static int GraphMin = 35;
        private static int GraphMax = 105;

        /// <summary>
        /// Upper limit, drawn as the top edge of the filled band. Dragging keeps it at or above
        /// Min, but this setter does not.
        /// </summary>
        public int Max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Lower limit, drawn as the bottom edge of the band. Dragging keeps it at or below Max,
        /// but this setter does not.
        /// </summary>
        public int Min
        {
            get
            {
                 return _min;
            }
            set
            {
                _min = value;
                Invalidate();
            }
        }

        public Color FillColor
        {
            get
            {
                return _fill_color;
            }
            set
            {
                _fill_color = value;
                Invalidate();
            }
        }

        private int _A;
        private int _B;

        private int _min;
        private int _max;

        private string _title;
        private Color _fill_color;

        /// <summary>
        /// Identifies a handle; None means no handle.
        /// </summary>
        private enum Segment { Min, Max, A, B, None };

        /// <summary>
        /// _hoverover selects the outline drawn while no button is held. _mouseon is the grabbed
        /// handle: it is drawn filled and chooses which field the drag handler writes.
        /// </summary>
        private Segment _hoverover;
        private Segment _mouseon;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// updateBounds runs before the default levels are set, so until the first paint the hit
        /// rectangles come from zero levels. At first only the hover handler is attached to
        /// MouseMove; MouseDown and MouseUp trade it for the drag handler and back.
        /// </summary>
        public VolumeControl()
        {
            InitializeComponent();

            // Avoids flicker from the repaint requested on every mouse move.
            DoubleBuffered = true;

            _hoverover = Segment.None;
            _mouseon = Segment.None;

            updateBounds();

            MouseMove += VolumeControl_MouseMove;
            MouseDown += VolumeControl_MouseDown;
            MouseUp += VolumeControl_MouseUp;

            _A = 60;
            _B = 100;
            _max = 100;
            // One step above OffThreshold, so the default min is labelled 39 rather than Off.
            _min = OffThreshold + 1;
            _title = "";
            _fill_color = Color.FromArgb(100, 44, 144, 44);

            Invalidate();
        }

        /// <summary>
        /// Leaves the released handle outlined as hovered, then puts the hover handler back in
        /// place of the drag handler.
        /// </summary>
        private void VolumeControl_MouseUp(object sender, MouseEventArgs e)
        {
            _hoverover = _mouseon;
            _mouseon = Segment.None;

            MouseMove -= VolumeControl_MouseMoveSelected;
            MouseMove += VolumeControl_MouseMove;
        }

        /// <summary>
        /// The drag handler is swapped in even when no handle is hit; it then only repaints. Hit
        /// tests run in the order Min, Max, A, B, and the first match wins. When min equals max,
        /// the two strips coincide and Min is grabbed, so that drag can only lower min, because min
        /// is clamped to at most max.
        /// </summary>
        private void VolumeControl_MouseDown(object sender, MouseEventArgs e)
        {
            MouseMove -= VolumeControl_MouseMove;
            MouseMove += VolumeControl_MouseMoveSelected;

            if (MinBounds.Contains(e.Location))
                _mouseon = Segment.Min;
            else if (MaxBounds.Contains(e.Location))
                _mouseon = Segment.Max;
            else if (ABounds.Contains(e.Location))
                _mouseon = Segment.A;
            else if (BBounds.Contains(e.Location))
                _mouseon = Segment.B;
            else
                _mouseon = Segment.None;

            // Clears the hover outline so only the filled selection marker shows while dragging.
            _hoverover = Segment.None;

            Invalidate();
        }

         /// <summary>
         /// Pointer positions outside the control are ignored, so a handle stays at its last
         /// in-bounds level instead of following the pointer. The handler writes fields rather than
         /// properties, so the single Invalidate at the end is the only repaint.
         /// </summary>
         private void VolumeControl_MouseMoveSelected(object sender, MouseEventArgs e)
        {
            if (!ClientRectangle.Contains(e.Location))
                return;

            switch (_mouseon)
            {
                case Segment.A:
                    // Clamps the converted level to 35..105. With Top 0 and Height 200, a pointer
                    // at y=10 gives 70*170/160+35 = 109, which is clamped to 105.
                    _A = Math.Min(Math.Max(YPhysicaltoLogical(e.Y), GraphMin), GraphMax);
                    break;
                case Segment.B:
                    _B = Math.Min(Math.Max(YPhysicaltoLogical(e.Y), GraphMin), GraphMax);
                    break;
                case Segment.Max:
                    // Clamped first to at least _min and then to 35..105, so max cannot be dragged
                    // below min.
                    _max = Math.Min(Math.Max(Math.Max(YPhysicaltoLogical(e.Y), _min), GraphMin), GraphMax);
                    break;
                case Segment.Min:
                    // Clamped to at most _max and to 35..105, so min cannot be dragged above max.
                    _min = Math.Min(Math.Min(Math.Max(YPhysicaltoLogical(e.Y), GraphMin), _max), GraphMax);
                    break;
                case Segment.None:
                    break;
            }

            Invalidate();
        }

        /// <summary>
        /// Uses the same hit order as MouseDown and repaints on every move, even when the hovered
        /// handle has not changed.
        /// </summary>
        private void VolumeControl_MouseMove(object sender, MouseEventArgs e)
        {

            if (MinBounds.Contains(e.Location))
                _hoverover = Segment.Min;
            else if (MaxBounds.Contains(e.Location))
                _hoverover = Segment.Max;
            else if (ABounds.Contains(e.Location))
                _hoverover = Segment.A;
            else if (BBounds.Contains(e.Location))
                _hoverover = Segment.B;
            else
                _hoverover = Segment.None;

            Invalidate();
        }

        /// <summary>
        /// The rectangles track the current levels and client size, so a changed value is hittable
        /// at its new position only after this runs, which OnPaint does on each paint.
        /// </summary>
        private void updateBounds()
        {
            MinBounds = new Rectangle(
                new Point(ClientRectangle.Right - GraphMargin - EdgeMargin + BoundMargin * 2, YLogicaltoPhysical(_min) - BoundMargin),
                new Size(EdgeMargin - BoundMargin * 2, BoundMargin * 2));

            MaxBounds = new Rectangle(
                new Point(ClientRectangle.Right - GraphMargin - EdgeMargin + BoundMargin * 2, YLogicaltoPhysical(_max) - BoundMargin),
                new Size(EdgeMargin - BoundMargin * 2, BoundMargin * 2));

            ABounds = new Rectangle(
                new Point(ClientRectangle.Left + GraphMargin + EdgeMargin - BoundMargin, YLogicaltoPhysical(_A) - BoundMargin),
                new Size(BoundMargin * 2, BoundMargin * 2));

            BBounds = new Rectangle(
                new Point(ClientRectangle.Right - GraphMargin - EdgeMargin - BoundMargin, YLogicaltoPhysical(_B) - BoundMargin),
                new Size(BoundMargin * 2, BoundMargin * 2));
        }

        /// <summary>
        /// When disabled, only the dark grey background and the title are drawn. Otherwise the
        /// drawing order is grid, band, lines and points, hover outline, selection fill, then
        /// labels, so later items paint over earlier ones.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            int MinY = YLogicaltoPhysical(_min);
            int MaxY = YLogicaltoPhysical(_max);

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Refreshes the hit rectangles that the mouse handlers test against.
            updateBounds();
            Point ScreenTop, ScreenBot;

            Color background = Color.White;
            if(!Enabled)
            {
                background = Color.DarkGray;
            }

            // Draw background.
            using (Brush background_brush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(background_brush, ClientRectangle);
            }

            if (Enabled)
            {
                using (Pen grey_pen = new Pen(Color.Gray, 1.0f))
                {
                    // Draw Axis
                    ScreenTop = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Top + GraphMargin);
                    ScreenBot = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Top + GraphMargin);
                    e.Graphics.DrawLine(grey_pen, ScreenTop, ScreenBot);

                    ScreenTop = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Bottom - GraphMargin);
                    ScreenBot = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Bottom - GraphMargin);
                    e.Graphics.DrawLine(grey_pen, ScreenTop, ScreenBot);

                    ScreenTop = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Top + GraphMargin);
                    ScreenBot = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Bottom - GraphMargin);
                    e.Graphics.DrawLine(grey_pen, ScreenTop, ScreenBot);

                    // Vertical line through the A column.
                    ScreenTop = new Point(ClientRectangle.Left + GraphMargin + EdgeMargin, ClientRectangle.Top + GraphMargin);
                    ScreenBot = new Point(ClientRectangle.Left + GraphMargin + EdgeMargin, ClientRectangle.Bottom - GraphMargin);
                    e.Graphics.DrawLine(grey_pen, ScreenTop, ScreenBot);

                    ScreenTop = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Top + GraphMargin);
                    ScreenBot = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Bottom - GraphMargin);
                    e.Graphics.DrawLine(grey_pen, ScreenTop, ScreenBot);

                    // Vertical line through the B column, which is also the left end of the min
                    // and max lines.
                    ScreenTop = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, ClientRectangle.Top + GraphMargin);
                    ScreenBot = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, ClientRectangle.Bottom - GraphMargin);
                    e.Graphics.DrawLine(grey_pen, ScreenTop, ScreenBot);

                    // Horizontal marker at the Off threshold level.
                    ScreenTop = new Point(ClientRectangle.Left + GraphMargin, YLogicaltoPhysical(OffThreshold));
                    ScreenBot = new Point(ClientRectangle.Right - GraphMargin, YLogicaltoPhysical(OffThreshold));
                    e.Graphics.DrawLine(grey_pen, ScreenTop, ScreenBot);
                }

                if (Enabled)
                {
                    using (Brush fill_brush = new SolidBrush(_fill_color))
                    {
                        // Band in FillColor (by default translucent green, alpha 100) between max
                        // and min across the full width.
                        // A larger level has a smaller y, so MaxY is the top edge.
                        Rectangle level_rect = new Rectangle();
                        level_rect.X = 0;
                        level_rect.Y = MaxY;
                        level_rect.Width = ClientRectangle.Width;
                        level_rect.Height = MinY - MaxY;
                        e.Graphics.FillRectangle(fill_brush, level_rect);
                    }
                }

                // Draw the lines.
                using (Pen Black_pen = new Pen(Color.Black, 2.0f))
                {
                    // The min and max lines span only the right column, from the B column to the
                    // right frame.
                    ScreenTop = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, MinY);
                    ScreenBot = new Point(ClientRectangle.Right - GraphMargin, MinY);
                    e.Graphics.DrawLine(Black_pen, ScreenTop, ScreenBot);

                    ScreenTop = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, MaxY);
                    ScreenBot = new Point(ClientRectangle.Right - GraphMargin, MaxY);
                    e.Graphics.DrawLine(Black_pen, ScreenTop, ScreenBot);

                    // Joins B on the right column to A on the left column.
                    ScreenTop = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, YLogicaltoPhysical(_B));
                    ScreenBot = new Point(ClientRectangle.Left + GraphMargin + EdgeMargin, YLogicaltoPhysical(_A));
                    e.Graphics.DrawLine(Black_pen, ScreenTop, ScreenBot);

                    // Ellipses inscribed in the 10x10 squares, so each point is drawn as a circle
                    // of radius 5.
                    e.Graphics.DrawEllipse(Black_pen, ABounds);
                    e.Graphics.DrawEllipse(Black_pen, BBounds);
                }

                // Draw "hover" indicator
                using (Pen hover_pen = new Pen(Color.Black, 2.0f))
                {
                    // Outline only; None draws nothing.
                    switch (_hoverover)
                    {
                        case Segment.A:
                            e.Graphics.DrawRectangle(hover_pen, ABounds);
                            break;
                        case Segment.B:
                            e.Graphics.DrawRectangle(hover_pen, BBounds);
                            break;
                        case Segment.Max:
                            e.Graphics.DrawRectangle(hover_pen, MaxBounds);
                            break;
                        case Segment.Min:
                            e.Graphics.DrawRectangle(hover_pen, MinBounds);
                            break;
                    }

                    // Draw Mouse Selection
                    using (Brush blackbrush = new SolidBrush(Color.Black))
                    {
                        // Points are filled as circles and strips as rectangles.
                        switch (_mouseon)
                        {
                            case Segment.A:
                                e.Graphics.FillEllipse(blackbrush, ABounds);
                                break;
                            case Segment.B:
                                e.Graphics.FillEllipse(blackbrush, BBounds);
                                break;
                            case Segment.Max:
                                e.Graphics.FillRectangle(blackbrush, MaxBounds);
                                break;
                            case Segment.Min:
                                e.Graphics.FillRectangle(blackbrush, MinBounds);
                                break;
                        }
                    }
                }
            }


            using (Font font = new Font("Lucida Console", 8))
            {
                using (Brush label_brush = new SolidBrush(Color.Black))
                {
                    //Label indicators
                    if (Enabled)
                    {
                        // Each text is raised by BoundMargin so it starts level with the top of
                        // its handle. A's value sits left of its column and B's value right of its
                        // column. The min and max values sit right of the frame, and their names
                        // sit 25 pixels left of the B column.
                        e.Graphics.DrawString(_getLabel(_A), font, label_brush, GraphMargin, YLogicaltoPhysical(_A) - BoundMargin, new StringFormat());
                        e.Graphics.DrawString(_getLabel(_B), font, label_brush, ClientRectangle.Right - GraphMargin - EdgeMargin + BoundMargin, YLogicaltoPhysical(_B) - BoundMargin, new StringFormat());
                        e.Graphics.DrawString(_getLabel(_min), font, label_brush, ClientRectangle.Right - GraphMargin, YLogicaltoPhysical(_min) - BoundMargin, new StringFormat());
                        e.Graphics.DrawString("min", font, label_brush, ClientRectangle.Right - GraphMargin - EdgeMargin - 25, YLogicaltoPhysical(_min) - BoundMargin, new StringFormat());
                        e.Graphics.DrawString(_getLabel(_max), font, label_brush, ClientRectangle.Right - GraphMargin, YLogicaltoPhysical(_max) - BoundMargin, new StringFormat());
                        e.Graphics.DrawString("max", font, label_brush, ClientRectangle.Right - GraphMargin - EdgeMargin - 25, YLogicaltoPhysical(_max) - BoundMargin, new StringFormat());
                    }

                    //Draw the Title.
                    StringFormat centersf = new StringFormat();
                    centersf.Alignment = StringAlignment.Center;
                    // Centred at half the width, measured from the control's left edge.
                    e.Graphics.DrawString(_title ?? "", font, label_brush, ((ClientRectangle.Right - ClientRectangle.Left) / 2), ClientRectangle.Top, centersf);

                    if (Enabled)
                    {
                        // Input axis labels sit under the two point columns, so the plot reads A
                        // as the output at input 60 and B as the output at input 100.
                        e.Graphics.DrawString("60", font, label_brush, ClientRectangle.Left + GraphMargin + EdgeMargin, ClientRectangle.Bottom - GraphMargin, centersf);
                        e.Graphics.DrawString("100", font, label_brush, ClientRectangle.Right - GraphMargin - EdgeMargin, ClientRectangle.Bottom - GraphMargin, centersf);
                        e.Graphics.DrawString("Input (Ambient)", font, label_brush, (ClientRectangle.Right - ClientRectangle.Left) / 2, ClientRectangle.Bottom - GraphMargin, centersf);

                        // The vertical flag makes the output axis caption run down the left edge.
                        centersf.FormatFlags |= StringFormatFlags.DirectionVertical;
                        e.Graphics.DrawString("Output (Speaker)", font, label_brush, ClientRectangle.Left, (ClientRectangle.Bottom - ClientRectangle.Top) / 2, centersf);
                    }
                }
            }      
        }

        /// <summary>
        /// Returns the decimal digits for levels above OffThreshold and Off otherwise. For example,
        /// 39 gives "39", and 38 or lower gives "Off".
        /// </summary>
        private string _getLabel(int value)
        {
            string res = "Off";
            if(value > OffThreshold)
            {
                res = value.ToString("D");
            }

            return res;
        }

        /// <summary>
        /// Maps a level linearly to a pixel row, with GraphMin on the bottom frame line and
        /// GraphMax on the top, so larger levels sit higher. With Top 0 and Height 200, 35 gives
        /// 180, 105 gives 20, and 60 gives 122 after the cast truncates 122.86.
        /// </summary>
        private int YLogicaltoPhysical(int logical)
        {
            return (int)(ClientRectangle.Bottom - 1.0 * GraphMargin - (ClientRectangle.Height - 2.0 * GraphMargin) * ((double)logical - (double)GraphMin) / (GraphMax - GraphMin));
        }

        private int YPhysicaltoLogical(int physical)
        {
            // Inverse of YLogicaltoPhysical, but done in integer arithmetic, so results truncate.
            // With Height 200, y=100 gives 70 and y=101 gives 69. Points above or below the plot
            // give values outside 35..105, which the drag code clamps.
            return (GraphMax - GraphMin) * (ClientRectangle.Bottom - physical - GraphMargin) / (ClientRectangle.Height - 2 * GraphMargin) + GraphMin;
        }

        /// <summary>
        /// Releases the designer container when disposing, then lets the panel dispose itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion

    }
}
