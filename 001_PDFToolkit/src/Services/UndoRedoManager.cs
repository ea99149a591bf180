/*
 * Keeps undo and redo stacks of SignatureAction records. Undo and Redo only move actions between
 * the stacks and return them; this class applies or reverts nothing itself. Any newly recorded
 * action clears the redo stack. Between BeginBatch and its matching EndBatch, actions are
 * collected and pushed as one entry when the outermost batch ends. StateChanged fires after every
 * stack change.
 */
using PDFToolkit.Models;

namespace PDFToolkit.Services
{
    public class UndoRedoManager
    {
        private readonly Stack<SignatureAction> _undoStack = new();
        private readonly Stack<SignatureAction> _redoStack = new();

        public event EventHandler StateChanged;

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;
        public int UndoCount => _undoStack.Count;
        public int RedoCount => _redoStack.Count;
        public string UndoDescription => _undoStack.Count > 0 ? _undoStack.Peek().Description : null;
        public string RedoDescription => _redoStack.Count > 0 ? _redoStack.Peek().Description : null;

        private int _batchLevel;
        private List<SignatureAction> _batchActions;

        public void Record(SignatureAction action)
        {
            // Inside a batch nothing is pushed, and StateChanged doesn't fire until the outermost
            // EndBatch.
            if (_batchLevel > 0)
            {
                _batchActions ??= new List<SignatureAction>();
                _batchActions.Add(action);
                return;
            }

            _undoStack.Push(action);
            _redoStack.Clear();
            OnStateChanged();
        }

        public void BeginBatch(string description = "")
        {
            // Only the outermost batch's description is kept; nested calls just raise the level.
            if (_batchLevel++ == 0)
            {
                _batchDescription = description;
            }
        }

        public void EndBatch()
        {
            _batchLevel--;
            // One collected action is pushed as it is, without the batch description. Two or more
            // become one parent action whose Children keep the order they were recorded in. An
            // empty batch pushes nothing and leaves the redo stack intact.
            if (_batchLevel <= 0 && _batchActions != null && _batchActions.Count > 0)
            {
                var actions = _batchActions;
                _batchActions = null;
                _undoStack.Push(actions.Count == 1
                    ? actions[0]
                    : new SignatureAction { Children = actions, CustomDescription = _batchDescription });
                _redoStack.Clear();
                OnStateChanged();
            }
            // An EndBatch with no open batch drops the level below zero, and this puts it back to
            // zero.
            if (_batchLevel < 0) _batchLevel = 0;
        }

        public SignatureAction Undo()
        {
            if (_undoStack.Count == 0) return null;

            var action = _undoStack.Pop();
            _redoStack.Push(action);
            OnStateChanged();
            return action;
        }

        public SignatureAction Redo()
        {
            if (_redoStack.Count == 0) return null;

            var action = _redoStack.Pop();
            _undoStack.Push(action);
            OnStateChanged();
            return action;
        }

        public string GetUndoDescription()
        {
            // Unlike UndoDescription, this returns an empty string rather than null when the stack
            // is empty.
            return _undoStack.Count > 0 ? _undoStack.Peek().Description : "";
        }

        public string GetRedoDescription()
        {
            return _redoStack.Count > 0 ? _redoStack.Peek().Description : "";
        }

        /// <summary>
        /// Also discards any open batch, so a later EndBatch belonging to it does nothing.
        /// </summary>
        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            _batchActions = null;
            _batchLevel = 0;
            OnStateChanged();
        }

        private string _batchDescription = "";

        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
