/*
 * Routes the editor's move-selected-lines-up and move-selected-lines-down commands to the standard
 * editor operations for the command's text view. It only applies in views that carry the
 * projection role named in the attributes. MEF creates the handler and supplies the operations
 * factory through the importing constructor. Each execute call fetches operations for the
 * command's view and returns the result of the move.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace TaskCanvas
{
    /// <summary>
    /// These MEF attributes limit the handler to text content in views with the given role.
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("MoveSelectedLinesInProjectionCommandHandler")]
    [ContentType("text")]
    [TextViewRole("FenreRixTaskCanvasProjectionRole")]
    internal class MoveSelectedLinesCommandHandler :
        ICommandHandler<MoveSelectedLinesDownCommandArgs>,
        ICommandHandler<MoveSelectedLinesUpCommandArgs>
    {
        private readonly IEditorOperationsFactoryService _operationsFactory;

        [ImportingConstructor]
        public MoveSelectedLinesCommandHandler(IEditorOperationsFactoryService operationsFactory)
        {
            _operationsFactory = operationsFactory;
        }

        public string DisplayName => "MoveSelectedLinesInProjection";

        #region Move Selected Lines Down

        public bool ExecuteCommand(MoveSelectedLinesDownCommandArgs args, CommandExecutionContext context)
        {
            // The factory's result is cast to IEditorOperations2 to reach MoveSelectedLinesDown,
            // and the move's return value is passed straight back.
            IEditorOperations2 operations = (IEditorOperations2)this._operationsFactory.GetEditorOperations(args.TextView);
            return operations.MoveSelectedLinesDown();
        }

        /// <summary>
        /// Always reports Available, so the command is never disabled in matching views.
        /// </summary>
        public CommandState GetCommandState(MoveSelectedLinesDownCommandArgs args)
        {
            return CommandState.Available;
        }

        #endregion

        #region Move Selected Lines Up

        /// <summary>
        /// Same path as the down command, calling MoveSelectedLinesUp instead.
        /// </summary>
        public bool ExecuteCommand(MoveSelectedLinesUpCommandArgs args, CommandExecutionContext context)
        {
            IEditorOperations2 operations = (IEditorOperations2)this._operationsFactory.GetEditorOperations(args.TextView);
            return operations.MoveSelectedLinesUp();
        }

        public CommandState GetCommandState(MoveSelectedLinesUpCommandArgs args)
        {
            return CommandState.Available;
        }

        #endregion
    }
}
