/*
 * Wraps a progress handler so that several steps run one after another show as a single 0–100
 * scale. The total is stepCount × 100 units. NextStep moves ahead one whole step, while
 * CallbackProcedure or ProgressStep adds a percentage within the current step. The combined
 * percent goes to the wrapped handler only when it changes. Calls other than ProgressStep pass to
 * the wrapped handler unchanged, and its IsCanceled value is read back after each progress update.
 */
using System;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public class CallbackConverter : ICallbackHandler, IProgressHandler
    {
        private readonly ICallbackHandler m_callback;
        /// <summary>
        /// Never below 1 once constructed, so m_loadTotal is at least 100 and the percent divisions
        /// below can never divide by zero.
        /// </summary>
        private readonly int m_stepCount = 1;
        private        int m_stepIndex;
        private        int m_loadTotal;
        private        int m_loadPercent;
        /// <summary>
        /// Units finished by whole steps, always m_stepIndex × 100 after NextStep.
        /// </summary>
        private        int m_loadCount;

        public CallbackConverter(ICallbackHandler callback)
            : this(callback, 1)
        {
        }

        public CallbackConverter(ICallbackHandler callback, int stepCount)
        {
            m_stepIndex = 0;
            if (stepCount < 1)
            {
                stepCount = 1;
            }
            m_stepCount = stepCount;
            m_callback = callback;
            // For example, stepCount 4 gives m_loadTotal 400.
            m_loadTotal = m_stepCount * 100;
            m_loadPercent = 0;
            m_loadCount = 0;
        }

        public int StepCount
        {
            get
            {
                return m_stepCount;
            }
        }

        public int StepIndex
        {
            get
            {
                return m_stepIndex;
            }
        }

        public ICallbackHandler CallbackHandler
        {
            get
            {
                return m_callback;
            }
        }

        public bool NextStep()
        {
            m_stepIndex++;
            m_loadCount = m_stepIndex * 100;
            // Works out to stepIndex × 100 / stepCount; with 4 steps, the first call gives 100 ×
            // 100 / 400 = 25.
            Int32 newPercent = m_loadCount * 100 / m_loadTotal;
            if (m_loadPercent != newPercent)
            {
                m_loadPercent = newPercent;
                // The reported value is capped at 100, so calling NextStep more times than
                // stepCount still reports 100.
                m_callback.ProgressStep(m_loadPercent <= 100 ? m_loadPercent : 100);
            }
            return !m_callback.IsCanceled;
        }

        public bool CallbackProcedure(object sender, int loadStep)
        {
            if (loadStep > 100)
            {
                loadStep = 100;
            }

            // With 4 steps, one of them finished and loadStep 50, this gives (100 + 50) × 100 /
            // 400 = 37 by integer division.
            Int32 newPercent = (m_loadCount + loadStep) * 100 / m_loadTotal;
            if (m_loadPercent != newPercent)
            {
                m_loadPercent = newPercent;
                m_callback.ProgressStep(m_loadPercent <= 100 ? m_loadPercent : 100);
            }
            return !m_callback.IsCanceled;
        }
        #region ICallbackHandler Members

        public void InitSteps(string[] stepNames)
        {
            m_callback.InitSteps(stepNames);
        }

        public void StartStep(int stepIndex, string stepName)
        {
            m_callback.StartStep(stepIndex, stepName);
        }

        public void ProgressStep(int percent)
        {
            // The incoming percent is taken as progress within the current step and rescaled to
            // the whole run, not passed straight through.
            CallbackProcedure(m_callback, percent);
        }

        public void FinishStep()
        {
            m_callback.FinishStep();
        }

        public bool QueryContinue(string type, bool repeat, string message)
        {
            return m_callback.QueryContinue(type, repeat, message);
        }

        public bool QueryPassword(object target, out string password)
        {
            return m_callback.QueryPassword(target, out password);
        }

        public bool QueryData()
        {
            return m_callback.QueryData();
        }

        public bool IsCanceled
        {
            get
            {
                return m_callback.IsCanceled;
            }
        }

        public void ShowWarning(string message)
        {
            m_callback.ShowWarning(message);
        }

        #endregion
    }

}
