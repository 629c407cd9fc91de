using System;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;

namespace DriveExportGUI
{
    /// <summary>
    /// Runs a delegate on a background task, with cancellation and progress marshalled to the UI
    /// thread.
    /// </summary>
    public class TaskWorker<Tin, Tout, Tfeedback>
    {
        private Func<Tin, CancellationToken, Tout> _todoMethod;
        private Action<Tfeedback> _progressMethod;
        // Cancellation stuff
        private CancellationTokenSource _workingTaskCTS;
        private Task _workingTask;

        // UI sync stuff
        private Control _UIcontrol;

        /// <summary>
        /// Result of the task.
        /// </summary>
        public Tout Result { get; private set; }

        /// <summary>
        /// Constructs a new <see cref="TaskWorker"/> with the supplied <see cref="Func"/>.
        /// </summary>
        /// <param name="todo">A <see cref="Func"/> delegate signifying the task the worker is going to go.</param>
        /// <param name="progress">A <see cref="Func"/> delegate signifying the progress report the <see cref="TaskWorker"/> is going to use.</param>
        public TaskWorker(Func<Tin, CancellationToken, Tout> todo, Action<Tfeedback> progress, Control UIcontrol)
        {
            _todoMethod = todo;
            _UIcontrol = UIcontrol;
            _progressMethod = progress;
        }

        public void ReportProgress(Tfeedback progressObj)
        {
            if (_progressMethod != null)
            {
                // BeginInvoke posts the callback to the UI thread without blocking the worker; the
                // control's handle must already exist.
                _UIcontrol.BeginInvoke(new Action(() => _progressMethod?.Invoke(progressObj)));
            }
        }
        /// <summary>
        /// Signals the cancellation of the worker.
        /// </summary>
        public void Cancel()
        {
            // Throws NullReferenceException if Run has never been called, since the token source
            // is created there.
            _workingTaskCTS.Cancel();
        }
        /// <summary>
        /// Runs the task specified in the constructor of the <see cref="TaskWorker"/> object.
        /// </summary>
        /// <param name="inParam">Input parameter sent to the <see cref="Task"/>.</param>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        public async Task Run(Tin inParam)
        {
            // A call made while a job is already running returns at once without starting a second
            // job.
            if (_workingTask == null)
            {
                _workingTaskCTS = new CancellationTokenSource();
                // Result is set on the background thread before the await completes, so callers
                // read it after awaiting Run.
                _workingTask = Task.Factory.StartNew(() => Result = _todoMethod.Invoke(inParam, _workingTaskCTS.Token));
                try
                {
                    await _workingTask;
                }
                finally
                {
                    // Cleared also when the delegate throws, so a later call can run a new job.
                    _workingTask = null;
                }
            }

        }


    }
}
