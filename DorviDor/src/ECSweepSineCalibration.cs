/*
 * Calibrates an EIS instrument against a known load resistor. A sine sweep runs on raw readings,
 * and quadratic curves in frequency are fitted to the measured phase and to the measured impedance
 * minus the nominal resistance. The six coefficients are then written to the instrument's
 * calibration table for the current range and saved. Two calculated observables, FIT_MAG and
 * FIT_PHASE, evaluate the fitted curves from a frequency; they are registered in CommonInit for
 * new instances, and their functions are re-attached after deserialization. DumpData holds raw
 * samples for one frequency and formats them as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NORRELIXInstrumentPool;
using System.ComponentModel;

using System.Runtime.Serialization;

using ECUtilLib;

using System.Windows.Forms;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;


namespace DorviDor
{
  [Serializable]
  public class ECSweepSineCalibration : ECSweepSine
  {
    /// <summary>
    /// Cleared at the start of Run, and left true only after the fits and all six coefficient
    /// writes succeed.
    /// </summary>
    bool bSuccessfulCal = false;

    #region Overriden Control Parameters

    [RefreshProperties(RefreshProperties.All)]
    [DisplayName("Not to Apply Cal")]
    [Browsable(false)]
    [Description("control the application of cal")]
    [Category("Debug")]
    public override bool NotToCal
    {
      get
      {
        return (false); // Calibrate should always read raw values 
      }
      // Assignments are ignored, so the value cannot be switched on from the grid.
      set
      {
      }
    }

    #endregion
  

    #region PHASE Calibration parameters

    /// <summary>
    /// Coefficients of phase = a0 + a1·f + a2·f², with phase in degrees and f in Hz; Run fills them
    /// and FitPhase reads them. They are not serialized, so a restored instance starts with zeros.
    /// </summary>
    double _a0_phase = 0;
    [DisplayName("a0 phase coefficient")]
    [ReadOnly(true)]
    [RefreshProperties(RefreshProperties.All)]
    [Description("a0 coefficient from quadratic  fitting phase calibration curve")]
    [Category("Calibration parameters (PHASE)")]
    public double A0_phase
    {
      get { return _a0_phase; }
      set { _a0_phase = value; }

    }

    double _a1_phase = 0;
    [ReadOnly(true)]
    [Category("Calibration parameters (PHASE)")]
    [DisplayName("a1 phase coefficient")]
    [RefreshProperties(RefreshProperties.All)]
    [Description("a1 coefficient from quadratic  fitting phase calibration curve")]
    public double A1_phase
    {
      get { return _a1_phase; }
      set { _a1_phase = value; }
    }

    double _a2_phase = 0;
    [DisplayName("a2 phase coefficient")]
    [Category("Calibration parameters (PHASE)")]
    [ReadOnly(true)]
    [RefreshProperties(RefreshProperties.All)]
    [Description("a2 coefficient from quadratic  fitting phase calibration curve")]
    public double A2_phase
    {
      get { return _a2_phase; }
      set { _a2_phase = value; }
    }
    #endregion

    #region MAGNITUDE calibration parameters

    /// <summary>
    /// The magnitude coefficients model the impedance in ohms above the nominal load resistance,
    /// which is why FitMag adds them to Resistor.
    /// </summary>
    double _a0_mag = 0;
    [RefreshProperties(RefreshProperties.All)]
    [DisplayName("a0 magnitude coefficient")]
    [ReadOnly(true)]
    [Description("ao coefficient from quadratic  fitting magnitude calibration curve")]
    [Category("Calibration parameters (MAG)")]
    public double A0_mag
    {
      get { return _a0_mag; }
      set { _a0_mag = value; }
    }

    double _a1_mag = 0;
    [ReadOnly(true)]
    [DisplayName("a1 magnitude coefficient")]
    [Description("a1 coefficient from quadratic  fitting magnitude calibration curve")]
    [Category("Calibration parameters (MAG)")]
    [RefreshProperties(RefreshProperties.All)]
    public double A1_mag
    {
      get { return _a1_mag; }
      set { _a1_mag = value; }
    }

    double _a2_mag = 0;
    [Category("Calibration parameters (MAG)")]
    [ReadOnly(true)]
    [Description("a2 coefficient from quadratic  fitting magnitude calibration curve")]
    [DisplayName("a2 magnitude coefficient")]
    [RefreshProperties(RefreshProperties.All)]
    public double A2_mag
    {
      get { return _a2_mag; }
      set { _a2_mag = value; }
    }

    #endregion

    #region Calibration parameters
    /// <summary>
    /// Nominal load: it is subtracted from the measured impedance before the magnitude fit, added
    /// back in FitMag, and shown in the confirmation prompt.
    /// </summary>
    ResistanceObservable _resistor = new ResistanceObservable(1.0, ResistanceUnits.kOhm);
    [Description("Load Resistor")]
    [Category("Calibration parameters")]
    public ResistanceObservable Resistor
    {
      get { return _resistor; }
      set { _resistor = value; }
    }

    bool _bShowNofitication = true;
    [Description("Show notification")]
    [Category("Calibration parameters")]
    public bool BShowNofitication
    {
      get { return _bShowNofitication; }
      set { _bShowNofitication = value; }
    }
    #endregion


    #region Override methods

    public override string ToString()
    {
      return "ECSweepSine Calibration Experiment";
    }
    public override List<string> GetCollapsedCategoryList()
    {
      // These names must match the Category attributes of the coefficient properties exactly, or
      // those groups will not start collapsed.
      List<string> collapsedCategories = new List<string>() { "Calibration parameters (PHASE)", "Calibration parameters (MAG)" };
      return (collapsedCategories);
    }

    #endregion
    public ECSweepSineCalibration()
    {
      _title = "EIS calibration";
      // Registers the calculated observables; the deserialization path re-attaches their functions
      // instead of calling this.
      CommonInit();
    }

    protected ECSweepSineCalibration(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      _resistor = (ResistanceObservable)info.GetValue("loadResistor", typeof(ResistanceObservable));
      _bShowNofitication = (bool)info.GetValue("showNotification", typeof(bool));

      // The base constructor restores the observable infos, but their calculation functions must
      // be pointed again at this instance's fit methods; the casts assume both tags were
      // registered as CalcObservableInfo.
      CalcObservableInfo ciMag = (CalcObservableInfo)GetObservableInfo(ObservableTag.FIT_MAG);
      ciMag.CalcFunc = FitMag;

      CalcObservableInfo ciPhase = (CalcObservableInfo)GetObservableInfo(ObservableTag.FIT_PHASE);
      ciPhase.CalcFunc = FitPhase;
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      // call base class function
      base.GetObjectData(info, context);

      info.AddValue("loadResistor", _resistor);
      info.AddValue("showNotification", _bShowNofitication);
    }

    /// <summary>
    /// Evaluates the fitted phase curve at the frequency carried by ob, and returns null for any
    /// other observable type. For example, with a0 = 1, a1 = 0.01, a2 = 0 and 100 Hz, the result is
    /// 2 degrees.
    /// </summary>
    public LabObservable FitPhase(LabObservable ob)
    {
      if (!(ob is FrequencyObservable))
      {
        return (null);
      }

      double frequency = ob.getValue(FrequencyUnits.Hz);
      double phase = _a0_phase + _a1_phase * frequency + _a2_phase * frequency * frequency;
      PhaseObservable f = new PhaseObservable(phase, AngleUnits.Degrees);
      f.Tag = ObservableTag.FIT_PHASE;
      return (f);
    }

    /// <summary>
    /// While all magnitude coefficients are zero, as during the sweep in Run, the result is just
    /// the load: with 1 kΩ, it is 1000 Ω at every frequency.
    /// </summary>
    public LabObservable FitMag(LabObservable ob)
    {
      if (!(ob is FrequencyObservable))
      {
        return (null);
      }

      double frequency = ob.getValue(FrequencyUnits.Hz);
      double res = _resistor.getValue(ResistanceUnits.Ohm)+ _a0_mag + _a1_mag * frequency + _a2_mag * frequency * frequency;
      ResistanceObservable r = new ResistanceObservable(res, ResistanceUnits.Ohm);
      r.Tag = ObservableTag.FIT_MAG;
      return (r);
    }

    protected void CommonInit()
    {
      // register class call backs;
      CalcObservableInfo ciMag = new CalcObservableInfo(ObservableState.CannotConfigure, ObservableTag.FIT_MAG, ObservableType.Resistance, ResistanceUnits.Ohm, typeof(System.Double), AxisType.None, ObservableInfoType.CalcData, FitMag, "Fitted Amplitude",true,true);
      RegisterObservable(ciMag);

      CalcObservableInfo ciPhase = new CalcObservableInfo(ObservableState.CannotConfigure, ObservableTag.FIT_PHASE, ObservableType.Phase, AngleUnits.Degrees, typeof(System.Double), AxisType.None, ObservableInfoType.CalcData, FitPhase, "Fitted Phase",true,true);
      RegisterObservable(ciPhase);
    }
    public List<  DumpData> dumpList=new List<DumpData>();
    /// <summary>
    /// Runs the calibration sweep and the fits. Each early return (no instrument list, no
    /// ECInstrument, user cancel, unsuccessful sweep) leaves bSuccessfulCal false and writes
    /// nothing to the instrument.
    /// </summary>
    protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
    {
      dumpList.Clear();
      bApplyCalibration = false;
      bSuccessfulCal = false;
      if (instrumentList == null)
      {
        return;
      }

      // find and Initialize instrument
      ECInstrument instrument = null;

      // allocate dependent list variables
      foreach (ILabInstrument inst in instrumentList)
      {
        // Only the first ECInstrument in the list is calibrated.
        if (inst is ECInstrument)
        {
          instrument = (ECInstrument)inst;
          break;
        }
      }
      if (instrument == null)
      {
        return;
      }

      if (_bShowNofitication)
      {
        if (DialogResult.Cancel == MessageBox.Show(String.Format("Please, verify that the external load is {0}",_resistor.ToString()), "info", MessageBoxButtons.OKCancel))
        {
          return;
        }
      }

      // Zeroed before the sweep, so the fit observables computed during it carry no earlier
      // calibration.
      _a0_mag = 0;
      _a1_mag = 0;
      _a2_mag = 0;
      _a0_phase = 0;
      _a1_phase = 0;
      _a2_phase = 0;

      base.Run(instrumentList, parentCtl, worker);


      IStep step=this as IStep;

      step.getObservableInfoList();

      ObservableInfo info=GetObservableInfo(ObservableTag.F);

      // The frequency, phase and impedance lists are read by the same index, so phaseList and
      // magList must have at least as many entries as frequencyList.
      List<LabObservable> frequencyList=step.getObservableList(info);

      info=GetObservableInfo(ObservableTag.PHASE);
      List<LabObservable> phaseList = step.getObservableList(info);

      info = GetObservableInfo(ObservableTag.Z);
      List<LabObservable> magList = step.getObservableList(info);

      List<double> frequencyData=new List<double>();
      List<double> phaseData=new List<double>();
      for(int i=0;i<frequencyList.Count;i++)
      {
        frequencyData.Add(frequencyList[i].getValue(FrequencyUnits.Hz));
        phaseData.Add(phaseList[i].getValue(AngleUnits.Degrees));
      }
      // Least-squares fit of phase in degrees against frequency in Hz; the three coefficients come
      // back through the ref arguments.
      ECUtilLib.Utils.FitLeastSquare(frequencyData,phaseData,ref _a0_phase,ref _a1_phase,ref _a2_phase);

      frequencyData.Clear();
      phaseData.Clear();
      for(int i=0;i<frequencyList.Count;i++)
      {
        frequencyData.Add(frequencyList[i].getValue(FrequencyUnits.Hz));
        // The list is reused to hold the magnitude residual, so a reading of 1003 Ω on a 1 kΩ load
        // contributes 3 Ω.
        phaseData.Add(magList[i].getValue(ResistanceUnits.Ohm)- _resistor.getValue(ResistanceUnits.Ohm));
      }
      ECUtilLib.Utils.FitLeastSquare(frequencyData,phaseData,ref _a0_mag,ref _a1_mag,ref _a2_mag);
      List<LabDataBlob> data = PostProcessing();
      // Results are reported at 100 percent progress only when post-processing returned at least
      // one block.
      if ((data != null) && (data.Count > 0))
      {
        worker.ReportProgress(100, data.ToArray());
        Application.DoEvents();
      }
      data.Clear();

      if (!_bRunSuccesfully)
      {
        return;
      }

        bSuccessfulCal = CheckCalibration();;
        // Adding 1 to the 0-based range index gives the range number passed to the instrument, and
        // the third argument selects a0, a1 or a2.
        int index = InstrumentSettings.currentRangeIndex;  // this is a 0 based index
        // A write that fails or throws marks the calibration as failed, and then nothing is
        // saved.
        try
        {
          // &= evaluates each write even after an earlier one has failed, so all six writes are
          // attempted, and any false result clears the flag.
          bSuccessfulCal &= instrument.SetCalValue(ECInstrument.eCalType.Magnitude, index + 1, 0, _a0_mag);
          bSuccessfulCal &= instrument.SetCalValue(ECInstrument.eCalType.Magnitude, index + 1, 1, _a1_mag);
          bSuccessfulCal &= instrument.SetCalValue(ECInstrument.eCalType.Magnitude, index + 1, 2, _a2_mag);
          bSuccessfulCal &= instrument.SetCalValue(ECInstrument.eCalType.Phase, index + 1, 0, _a0_phase);
          bSuccessfulCal &= instrument.SetCalValue(ECInstrument.eCalType.Phase, index + 1, 1, _a1_phase);
          bSuccessfulCal &= instrument.SetCalValue(ECInstrument.eCalType.Phase, index + 1, 2, _a2_phase);
        }
        catch (System.Exception)
        {
          bSuccessfulCal = false;
        }
        if (bSuccessfulCal)
        {
          SaveCalibration(instrument);
        }
        else
        {
          MessageBox.Show("Failed to write calibration values", "info", MessageBoxButtons.OK);
        }
    
    }

    bool CheckCalibration()
    {
      return (true);
    }

    /// <summary>
    /// Saves the calibration on the instrument, then blocks on a modal progress dialog (Interval
    /// 1000, Duration 10000) until the dialog closes; Run does not use the returned value.
    /// </summary>
    bool SaveCalibration(ECInstrument instrument)
    {
      instrument.SaveCal();
      ProgressTimerDlg dlg = new ProgressTimerDlg();
      dlg.Text = "Calibration Info";
      dlg.DialogText = "Saving Cal ...  Please, wait";
      dlg.Interval = 1000;
      dlg.Duration = 10000;
      dlg.ShowDialog();
      return (true);
    }

    void ApplyCalToRange()
    {
      return;
    }

  }

  /// <summary>
  /// Raw sweep data for one frequency point; the four lists are read by the same index.
  /// </summary>
  public class DumpData
  {
    public List<VoltageObservable>voltageList;
    public List<CurrentObservable>currentList;
    public List<TimeObservable>timeList;
    public List<StateObservable> stateList;
    public double Resistance;
    public double Phase;
    public double Frequency;
    /// <summary>
    /// Writes a header with the point's frequency, resistance and phase, then one tab-separated
    /// line per time sample: time, voltage, current and the state's frequency toggle bit.
    /// voltageList, currentList and stateList need at least as many entries as timeList.
    /// </summary>
    public override string ToString()
    {
      string str=string.Empty;
      str= "Frequency= "+Frequency.ToString()+" Resistance= "+Resistance.ToString()+" Phase= "+Phase.ToString()+"\r\n\r\n";
      for(int i=0;i<timeList.Count;i++)
      {
        str += timeList[i].ToString() + " \t" + voltageList[i].ToString() + " \t" + currentList[i].ToString() +"\t"+ stateList[i].GetFrequencyToggleBit().ToString() +"\r\n";
      }
      
      return(str);
    }
    
    /// <summary>
    /// Formats one row of values with the chosen separator, and any other delimiter type falls back
    /// to a space.
    /// </summary>
    string PrintLineData(List<LabObservable> list, DelType delType, uint nPrec, eFormatType eType)
    {
      string text = "";
      string sep;
      if (delType == DelType.Tab)
      {
        sep = "\t";
      }
      else if (delType == DelType.Space)
      {
        sep = " ";
      }
      else if (delType == DelType.Comma)
      {
        sep = ",";
      }
      else
      {
        sep = " ";
      }
      string sFormatDouble = "";
      if (eType == eFormatType.Fixed)
      {
        sFormatDouble = String.Format("F{0}", nPrec);
      }
      else
      {
  

        // Builds a scientific pattern with nPrec decimals: nPrec = 3 gives 0.000e+00, which prints
        // 1500 as 1.500e+03.
        sFormatDouble = "0.";

        for (uint i = 0; i < nPrec; i++)
        {
          sFormatDouble += '0';
        }

        sFormatDouble += "e+00";
      }
      string strSign = "+";
      string strObs = string.Empty;
      for (int j = 0; j < list.Count; j++)
      {
  
        double val=0;
         // A null entry prints as zero.
         if (list[j] != null)
       {
         val = list[j].Value;
        }


        // Non-negative values get an explicit plus sign, and negative values already carry their
        // minus.
        if (val >= 0)
        {
          strSign = "+";
        }
        else
        {
          strSign = "";
        }

        strObs = strSign + val.ToString(sFormatDouble);
        // fixed width 
        strObs = string.Format("{0,-18}", strObs);
        text += strObs;
        // A separator is appended after every value, including the last, before the line break.
        if (j <= list.Count - 1)
        {
          text += sep;
        }
      }

      text += "\r\n";
      return (text);
    }
  }
}
