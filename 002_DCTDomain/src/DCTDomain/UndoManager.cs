/*
 * Keeps a last-in, first-out history of item value changes so they can be reverted one at a time.
 * Callers record an UndoEvent holding an Item and its earlier value; UndoEvent() pops the newest
 * event and writes that value back through Item.SetValue. CanUndoExecute should be checked first,
 * since it is false when the history is empty or while an externally set in-progress flag is on.
 */
using System;
using System.Collections.Generic;

namespace DCTDomain
{
    public class UndoEvent
    {
        private Item m_item;
        private object m_previousValue;

        /// <summary>
        /// Both arguments are required so every stored event has a real value to restore; a null
        /// previous value throws instead of being recorded.
        /// </summary>
        public UndoEvent(Item item, object previousValue)
        {
            if (item != null)
            {
                m_item = item;
            }
            else
            {
                throw new Exception("Item can not be null.");
            }

            if (previousValue != null)
            {
                m_previousValue = previousValue;
            }
            else
            {
                throw new Exception("Previous value can not be null.");
            }
            
        }

        public Item Item
        {
            get { return m_item; }
        }

        public object PreviousValue
        {
            get { return m_previousValue; }
        }

    }

    public class UndoManager
    {
        private List<UndoEvent> m_undoEvents;
        /// <summary>
        /// Changed only through the write-only UndoInProgress property; nothing inside this class
        /// sets or clears it.
        /// </summary>
        private bool m_undoInProgress = false;

        public UndoManager()
        {
            m_undoEvents = new List<UndoEvent>();
        }

        private bool CanUndo()
        {
            if (m_undoEvents.Count > 0)
            {
                if (m_undoInProgress == true)
                {
                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        public void AddUndoEvent(UndoEvent undoEvent)
        {
            try
            {
                if (m_undoEvents != null)
                {
                    m_undoEvents.Add(undoEvent);
                }
                else
                {
                    throw new Exception("List can not be null.");
                }
            }
            catch (Exception ex)
            {
                // The new exception carries only the original message, not the original exception
                // object.
                throw new Exception("Failed to add UndoEvent. " + ex.Message);
            }
        }

        /// <summary>
        /// Executes the undo event
        /// </summary>
        public Item UndoEvent()
        {
            // On an empty history the index becomes -1, the list throws, and the caller receives
            // "Failed to undo event." followed by that message.
            try
            {
                // Do undo
                UndoEvent undoEvent = m_undoEvents[m_undoEvents.Count - 1];
                // Removed before SetValue runs, so if SetValue throws, the event is already gone
                // from the history.
                m_undoEvents.RemoveAt(m_undoEvents.Count - 1);
                undoEvent.Item.SetValue(undoEvent.PreviousValue);
                return undoEvent.Item;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to undo event. " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the buffer
        /// </summary>
        public void ClearBuffer()
        {
            try
            {
                if (m_undoEvents != null)
                {
                    m_undoEvents.Clear();
                }
                else
                {
                    throw new Exception("List can not be null.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to clear buffer. " + ex.Message);
            }
        }

        public bool CanUndoExecute
        {
            get { return CanUndo(); }
        }

        public bool UndoInProgress
        {
            // While true, CanUndoExecute reports false even with events stored; UndoEvent() itself
            // does not check this flag.
            set { m_undoInProgress = value; }
        }



    }
}
