using System;
using System.Windows.Input;

namespace GaltaVan.Mvvm
{
    /// <summary>
    /// A command that also carries what the host shows for it: its text and whether it is
    /// visible. The can-execute function may change both while it decides.
    /// </summary>
    public class NewCommandData : ICommand
    {
        private readonly Action<NewCommandData> execute;
        private readonly Func<NewCommandData, bool> canExecute;

        public NewCommandData( Action<NewCommandData> execute, Func<NewCommandData, bool> canExecute )
        {
            if( execute == null )
                throw new ArgumentNullException( "execute" );

            this.execute = execute;
            this.canExecute = canExecute;
            this.Visible = true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public string Text { get; set; }

        public bool Visible { get; set; }

        /// <summary>
        /// Without a can-execute function the command can always execute.
        /// </summary>
        public bool CanExecute( object parameter )
        {
            return this.canExecute == null || this.canExecute( this );
        }

        public void Execute( object parameter )
        {
            this.execute( this );
        }
    }

    /// <summary>
    /// A command with a checked state, which its can-execute function sets.
    /// </summary>
    public class CheckCommandData : NewCommandData
    {
        public CheckCommandData( Action<CheckCommandData> execute, Func<CheckCommandData, bool> canExecute )
            : base( data => execute( (CheckCommandData)data ),
                    canExecute != null ? (Func<NewCommandData, bool>)( data => canExecute( (CheckCommandData)data ) ) : null )
        {
        }

        public bool IsChecked { get; set; }
    }
}
