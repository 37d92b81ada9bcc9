/*
 * Base for electrochemical lab steps that choose how to execute from the instrument's active link.
 * GeneralRun takes the first ECInstrument in the list. With a virtual link, it brackets a
 * simulated run with callback(true) and callback(false). Otherwise it clears data and calls Run,
 * then AfterRun, which subclasses fill in. Simulated runs go through a CVirtualHelper created once
 * per instance and reused. Validation, feedback mode, total step time and the observable list
 * default to permissive or empty answers for subclasses to override.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.ComponentModel;

using NORRELIXInstrumentPool;

namespace DorviDor
{
    [Serializable]
    public abstract class ECAction : LabAtomicStep
    {

        /// <summary>
        /// Not written by GetObjectData, so it is null after deserialization.
        /// </summary>
        protected Dictionary<string, List<double>> _derivedData;

        /// <summary>
        /// Created on the first simulated run and kept for later ones; a deserialized instance
        /// starts with null and recreates it on demand.
        /// </summary>
        private CVirtualHelper m_virtualHelper = null;

        protected List<ObservableInfo> ObTypeList;

        public ECAction()
        {
            _title = null;
        }

        /// <summary>
        /// Restores only what the base class stored; fields declared here keep their defaults.
        /// </summary>
        protected ECAction(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public virtual void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
        }

        /// <summary>
        /// The default accepts any value and returns an empty message; an override rejects a value
        /// by returning false and explaining why in str.
        /// </summary>
        public virtual bool CheckParameterValidity(Object param, string paramName, out string str)
        {
            str = String.Empty;

            return true;
        }

        public virtual bool CheckParametersValidity(out string str)
        {
            str = String.Empty;

            return true;
        }

        /// <summary>
        /// Adds nothing beyond the base data, which matches what the deserialization constructor
        /// reads back.
        /// </summary>
        public override void GetObjectData(SerializationInfo info,
                            StreamingContext context)
        {
            base.GetObjectData(info, context);
            
        }

        #region Properties
        [Browsable(false)]
        public Dictionary<string, List<double>> DerivedData
        {
            get { return _derivedData; }
            set { _derivedData = value; }
        }
		  
        #endregion


        public override string ToString()
        {
            return "ECAction";
        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl,
                                     BackgroundWorker worker)
        {
        }

        public override void GeneralRun(List<LabInstrument> instrumentList, LabControl parentCtl,
                                         BackgroundWorker worker,CallBackDelegate callback)
        {
            ECInstrument ecInst = null;
            // Only the first ECInstrument found is used; with none, the step returns without
            // running or invoking the callback.
            foreach (ILabInstrument labInst in instrumentList)
            {
                if (labInst is ECInstrument)
                {
                    ecInst = (ECInstrument)labInst;
                    break;
                }
            }
            if (ecInst == null)
            {
                return;
            }
            // The virtual path skips ClearData and AfterRun; the callback gets true before the
            // simulated run and false after it.
            if (ecInst.ActiveLink is ECVirtualLink)
            {
                if (callback != null)
                {
                    callback(true);
                }
                RunVirtualExperiment(ecInst, worker);
                if (callback != null)
                {
                    callback(false);
                }
            }
            else
            {
                // ClearData comes before Run, and AfterRun follows once Run has returned, all on
                // the worker's thread.
                ClearData();
                Run(instrumentList, parentCtl, worker);
                AfterRun(instrumentList, parentCtl, worker);
            }

        }

        public virtual void RunVirtualExperiment(ECInstrument instrument, BackgroundWorker worker)
        {
            TimeObservable start = new TimeObservable(0, TimeUnits.usec);
            TimeObservable duration = this.GetTotalStepTime();
            TimeObservable end = new TimeObservable(0, TimeUnits.usec);

            List<ObservableInfo> observables = this.getObservableInfoList();

            if (m_virtualHelper == null)
            {
                m_virtualHelper = new CVirtualHelper();
            }

            m_virtualHelper.Run(instrument, worker, this);
            _dataNew.ClearFlag = false;

        }

        #region BootstrapObservable interface implementation

        /// <summary>
        /// Zero length by default.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            return new TimeObservable(0, TimeUnits.sec);
        }

        /// <summary>
        /// Returns the base _list, not ObTypeList.
        /// </summary>
        public override List<ObservableInfo> getObservableInfoList()
        {
            return _list;
        }

        #endregion


    }
}
