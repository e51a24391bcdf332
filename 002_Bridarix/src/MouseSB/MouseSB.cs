using System;
using System.Drawing;
using System.Windows.Forms;

namespace MouseSB
{
    public delegate void DragDropHandler(object sender, DragEventArgs drgevent, bool sink);
    public delegate void DragOverHandler(object sender, DragEventArgs drgevent, bool sink);
    public enum Msg
    {
        Down = 0,
        Up = 1,
        Move = 2
    }

    /// <summary>
    /// User controls that want accessibility features must implement this interface.
    /// </summary>
    /// <remarks>
    /// There is only one need for this interface: the mouse events of child controls should be
    /// visible for mouse events of parent controls, and the mouse-left event of parent controls
    /// should be raised when the mouse leaves the child, but not the parent area.
    /// </remarks>
    public interface ISB
    {
        /// <summary>
        /// Called first in the sink pass and then, if nothing claimed the event, in the bubble
        /// pass. The event arrives in this control's client coordinates, and returning true marks
        /// it handled so the chain stops.
        /// </summary>
        bool OnMouseMsg(object sender, ref MouseEventArgs e, Msg m, bool sink);
        bool OnMouseLeft(object sender);
        /// <summary>
        /// Every SB implementer must have one SBH object.
        /// </summary>
        SBH SBH { get; }
    }

    /// <summary>
    /// Handles the communication of the SB chain of command. Collecting mouse events, delegating them
    /// to parent controls, stopping them when needed.
    /// </summary>
    public class SBH
    {
        /// <summary>
        /// Reading returns the flag and clears it, so each set is consumed by the first read.
        /// </summary>
        public bool SkipDerived
        {
            get
            {
                bool b = skipDerived;
                skipDerived = false;
                return b;
            }
            set
            {
                skipDerived = value;
            }
        }

        public SBH(ISB receiver)
            : this(receiver, true)
        { }

        /// <param name="receiver">The object that wants to respond to mouse events.</param>
        /// <param name="hookMouseEvents">True if the object does not hook its mouse methods such as OnMouseDown.</param>
        internal SBH(ISB receiver, bool hookMouseEvents)
        {
            // The receiver must be a Control, because every handler below casts it with "as
            // Control" and dereferences the result.
            this.receiver = receiver;
            // Pass false when the receiver calls these handlers from its own mouse overrides;
            // nothing is subscribed then.
            if (hookMouseEvents)
            {
                (receiver as Control).MouseDown += new MouseEventHandler(OnMouseDown);
                (receiver as Control).MouseUp += new MouseEventHandler(OnMouseUp);
                (receiver as Control).MouseMove += new MouseEventHandler(OnMouseMove);
                (receiver as Control).MouseLeave += new EventHandler(OnMouseLeave);
            }
        }

        #region public
        /// <summary>
        /// Adds a control to the list of control for the given SB object.
        /// </summary>
        /// <param name="sender">The given SB object.</param>
        public void AddControlToSB(object sender)
        {
            // A child that is itself ISB only gets its parent link, because its own SBH already
            // forwards its events. A plain Control has its events routed through this handler
            // instead. Any other object is ignored.
            if (sender is ISB)
                (sender as ISB).SBH.parent = receiver;
            else if (sender is Control)
            {
                (sender as Control).MouseDown += new MouseEventHandler(OnMouseDown);
                (sender as Control).MouseUp += new MouseEventHandler(OnMouseUp);
                (sender as Control).MouseMove += new MouseEventHandler(OnMouseMove);
                (sender as Control).MouseLeave += new EventHandler(OnMouseLeave);
            }
        }

        /// <summary>
        /// Removes a control from the list of control for the given SB object.
        /// </summary>
        /// <param name="sender">The given SB object.</param>
        public void RemoveControlFromSB(object sender)
        {
            if (sender is ISB)
                (sender as ISB).SBH.parent = null;
            else if (sender is Control)
            {
                (sender as Control).MouseDown -= new MouseEventHandler(OnMouseDown);
                (sender as Control).MouseUp -= new MouseEventHandler(OnMouseUp);
                (sender as Control).MouseMove -= new MouseEventHandler(OnMouseMove);
                (sender as Control).MouseLeave -= new EventHandler(OnMouseLeave);
            }
        }
        #endregion

        #region internal
        internal void OnMouseDown(object sender, MouseEventArgs e)
        {
            // The sink pass runs first, from the outermost parent down. The bubble pass, from the
            // receiver up, runs only when nobody took the event.
            if (!onMouseSB(sender, ref e, Msg.Down, true))
                onMouseSB(sender, ref e, Msg.Down, false);
        }

        internal void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (!onMouseSB(sender, ref e, Msg.Up, true))
                onMouseSB(sender, ref e, Msg.Up, false);
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!onMouseSB(sender, ref e, Msg.Move, true))
                onMouseSB(sender, ref e, Msg.Move, false);
        }

        internal void OnMouseLeave(object sender, EventArgs e)
        {
            onMouseSBLeft(sender);
        }

        private bool onMouseSBLeft(object sender)
        {
            bool success = true;
            Point mouse = Cursor.Position; //use Cursor because (sender as Control).PointToClient(Cursor.Position) does not work when the mouse leaves
            // Visible area in screen coordinates: the client area clipped to the parent's client
            // area.
            Rectangle bounds = (receiver as Control).RectangleToScreen((receiver as Control).ClientRectangle);
            if ((receiver as Control).Parent != null)
            {
                Rectangle inset = (receiver as Control).Parent.RectangleToScreen((receiver as Control).Parent.ClientRectangle);
                bounds.Intersect(inset);
            }
            // If an ancestor reports that the cursor left its own area, this receiver's
            // OnMouseLeft is not called.
            if (parent != null && parent.SBH.onMouseSBLeft(receiver))
                return success;
            // A cursor still inside the visible area, for example over a child control, does not
            // count as leaving.
            success = !bounds.Contains(mouse) && receiver.OnMouseLeft(sender);

            return success;
        }

        private bool onMouseSB(object sender, ref MouseEventArgs e, Msg m, bool sink)
        {
            bool success = true;

            // Maps the location from sender client to receiver client coordinates through the
            // screen. Example: sender client origin at screen (100,50) and receiver at (80,40)
            // turn (5,5) into (25,15).
            Point p = (receiver as Control).PointToClient((sender as Control).PointToScreen(e.Location));
            e = new MouseEventArgs(e.Button, e.Clicks, p.X, p.Y, e.Delta);

            if (sink)
            {
                // The recursion reaches the outermost parent first, so it gets the first chance.
                // Each level handles the event only if no ancestor did.
                if (parent == null || !parent.SBH.onMouseSB(receiver, ref e, m, sink))
                    success = receiver.OnMouseMsg(sender, ref e, m, sink);
            }
            else if (!receiver.OnMouseMsg(sender, ref e, m, sink))
            {
                success = parent != null && parent.SBH.onMouseSB(receiver, ref e, m, sink);
            }
            try
            {
                // Maps e back so the caller's ref argument is in sender coordinates again. If this
                // throws, the event counts as handled and e keeps receiver coordinates.
                p = (sender as Control).PointToClient((receiver as Control).PointToScreen(e.Location));
            }
            catch
            {
                success = true;
            }
            e = new MouseEventArgs(e.Button, e.Clicks, p.X, p.Y, e.Delta);
            return success;
        }
        #endregion

        #region private
        private ISB receiver;
        private ISB parent;
        private bool skipDerived;
        #endregion
    }
}
