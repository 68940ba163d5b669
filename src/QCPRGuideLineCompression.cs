/*
 * Declares four value types that carry guideline and session data as bare fields: compression
 * limits, a guideline description, ventilation limits, and session results with scores and
 * statistics. None has a constructor or method, so a default instance holds zero in every number,
 * false in every bool and null in the one string. Being structs, they are copied on assignment and
 * when passed by value, so changing a copy leaves the source unchanged.
 */
namespace BLECommServer
{
  /// <summary>
  /// Most limits here are bytes, holding 0 to 255. A cast from a wider integer wraps silently in an
  /// unchecked context, so 300 cast to byte becomes 44. Release force and three count fields are
  /// ushort and reach 65535.
  /// </summary>
  public struct QCPRGuideLineCompression
  {
    public byte m_QcprGuidelineCompression_Min_Depth_For_Detection;
      public byte m_QcprGuidelineCompression_Min_Force_For_Detection;
      public byte m_QcprGuidelineCompression_Depth_Lower_Limit;
      public byte m_QcprGuidelineCompression_Depth_Upper_Limit;
      public bool m_QcprGuidelineCompression_Score_Penalty;
      public byte m_QcprGuidelineCompression_Accepted_Release_Depth;
      public ushort m_QcprGuidelineCompression_Accepted_Release_Force;
      public byte m_QcprGuidelineCompression_Rate_LowerLimit;
      public byte m_QcprGuidelineCompression_Rate_UpperLimit;
      public byte m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer;
      public byte m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer;
      public byte m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only;
      /// <summary>
      /// Four feedback timeouts, one byte for each level from 0 to 3, are stored independently, and
      /// no field links or orders them.
      /// </summary>
      public byte m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning;
      public byte m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert;
      public byte m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert;
      public byte m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert;
      public byte m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer;
      public byte m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer;
      public ushort m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only;
      public bool m_QcprGuidelineCompression_Score_On_HandPos;
      public ushort m_QcprGuidelineCompression_Cycle_Min_Number_Single_Rescuer;
      public ushort m_QcprGuidelineCompression_Cycle_Min_Number_Two_Rescuer;

    /// <summary>
    /// Unlike the guideline fields above, these two are signed int, so they take negative values
    /// and numbers past 255 without wrapping.
    /// </summary>
    public int m_depthFeedbackSetting;
    public int m_compTooDeepSetting;

    }

    /// <summary>
    /// m_ManikinType is the only reference-type field in the file, so a default instance leaves it
    /// null, and calling a member on it then throws a NullReferenceException.
    /// </summary>
    public struct QCPRGuideLineDescriptionStructure
  {
    public string m_ManikinType;
    public byte m_QcprGuidelineDescription_Number;
      public bool m_IsQcprGuidelineDescription_UserDefined;
      /// <summary>
      /// Both year fields are ushort because a four-digit year is beyond the byte range of 0 to
      /// 255, while day and month values fit in a byte.
      /// </summary>
      public ushort m_QcprGuidelineDescription_Year;
      public byte m_QcprGuidelineDescription_Organization;
      public byte m_QcprGuidelineDescription_GeographicRegion;
      public byte m_QcprGuidelineDescription_PatientAge;
      public byte m_QcprGuidelineDescription_ModifiedDay;
      public byte m_QcprGuidelineDescription_ModifiedMonth;
      public ushort m_QcprGuidelineDescription_ModifiedYear;
      public byte m_QcprGuidelineStatus_Number;
      public byte m_QcprGuidelineStatus_Flags;
      public byte m_QcprGuidelineAvailable_Count;
      public byte m_QcprGuidelineEnumeration_Number;
      public byte m_QcprGuidelineActivation_Number;
  }

    /// <summary>
    /// Lower and upper limits for volume and inflation time are stored as separate ushort fields,
    /// and the struct has no logic, so nothing here keeps a lower limit below its upper one.
    /// </summary>
    public struct QCPRGuideLineVentilation
  {
      public byte m_QcprGuidelineVentilation_Min_Detection_Volume;
      public ushort m_QcprGuidelineVentilation_Volume_Lower_Limit;
      public ushort m_QcprGuidelineVentilation_Volume_Upper_Limit;
      public byte m_QcprGuidelineVentilation_Only_Lower_Limit;
      public byte m_QcprGuidelineVentilation_Only_Upper_Limit;
      public ushort m_QcprGuidelineVentilation_Inflation_Time_Lower_Limit;
      public ushort m_QcprGuidelineVentilation_Inflation_Time_Upper_Limit;
      public byte m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer;
      public byte m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer;
      public ushort m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only;
      public ushort m_QcprGuidelineVentilation_Cycle_Min_Number_Single_Rescuer;
      public ushort m_QcprGuidelineVentilation_Cycle_Min_Number_Two_Rescuer;
      /// <summary>
      /// Only the level-3 timeout exists here, whereas the compression struct keeps one timeout for
      /// each of levels 0 to 3.
      /// </summary>
      public byte m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert;
      /// <summary>
      /// Pre-ventilation usage and its minimum and maximum counts are bytes, with no check that the
      /// minimum is at most the maximum.
      /// </summary>
      public byte m_QcprGuidelineVentilation_Pre_Usage;
      public byte m_QcprGuidelineVentilation_Pre_Min_Number;
      public byte m_QcprGuidelineVentilation_Pre_Max_Number;
  }

    /// <summary>
    /// Groups one session's timing, score reductions and statistics. The three timing fields are
    /// uint, reaching about 4.29 billion, and the four standard deviations are float, the only
    /// non-integer numeric fields in the file.
    /// </summary>
    public struct QCPRSessionStructure
  {
      public byte m_QcprSession_ControlField;
      public byte m_QcprSession_Num_Compressions_Series;
      public byte m_QcprSession_Num_Ventilations_Series;
      public uint m_QcprSession_Episode_StartTimestamp;
      public uint m_Qcpr_Session_Episode_StopTimestamp;
      /// <summary>
      /// Duration is kept as its own field; nothing in the struct computes it from the start and
      /// stop timestamps.
      /// </summary>
      public uint m_QcprSession_Episode_DurationField;
      public byte m_QcprSession_CPR_ProtocolType;
      /// <summary>
      /// Without an access modifier these two bools are private, so code outside the struct can
      /// neither read nor set them, and object initializers elsewhere cannot include them.
      /// </summary>
      bool m_QcprSession_Inactivity_Registration_Enabled;
      bool m_QcprSession_Local_CPR_Enabled;
      public byte m_QcprSession_Scoring_Mode;
      public byte m_QcprSession_Moving_Avg_Scoring_Mode;
      public byte m_QcprSession_Scoring_Flags;
      public byte m_QcprSession_Scoring_Total_Score;
      public byte m_QcprSession_Scoring_Compression_Score;
      public byte m_QcprSession_Scoring_FlowFractions_Score_Reduction;
      public byte m_QcprSession_Scoring_CompRelease_Score_Reduction;
      public byte m_QcprSession_Scoring_CompDepth_Score_Reduction;
      public byte m_QcprSession_Scoring_CompDeep_Depth_Score_Reduction;
      public byte m_QcprSession_Scoring_CompDeep_Stroke_Length_Score_Reduction;
      public byte m_QcprSession_Scoring_CompRate_Low_Score_Reduction;
      public byte m_QcprSession_Scoring_CompRate_High_Score_Reduction;
      public byte m_QcprSession_Scoring_CompHand_Pos_Score_Reduction;
      public byte m_QcprSession_Scoring_CompCycles_Score_Reduction;
      public byte m_QcprSession_Scoring_Ventilations_Score;
      public byte m_QcprSession_Scoring_Vent_Shallow_Score_Reduction;
      public byte m_QcprSession_Scoring_Vent_Excessive_Score_Reduction;
      public byte m_QcprSession_Scoring_Vent_Rate_Low_Score_Reduction;
      public byte m_QcprSession_Scoring_Vent_Rate_High_Score_Reduction;
      public byte m_QcprSession_Scoring_VentCycles_Score_Reduction;
      public byte m_QcprSession_Scoring_Pre_Vents_Too_Few_Score_Reduction;
      public byte m_QcprSession_Scoring_Pre_Vents_Too_Many_Score_Reduction;
      public byte m_QcprSession_Inflation_Time_Slow_Score_Reduction;
      public byte m_QcprSession_Inflation_Time_Fast_Score_Reduction;
      public byte m_QcprSession_Vents_Per_Minute_Slow_Score_Reduction;
      public byte m_QcprSession_Vents_Per_Minute_Fast_Score_Reduction;
      public byte m_QcprSession_Ventilations_Per_Minute;
      /// <summary>
      /// Counts and hands-on time are ushort, so they top out at 65535, and a larger value cast
      /// into them wraps.
      /// </summary>
      public ushort m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions;
      public ushort m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions_Cycles;
      public ushort m_QcprSession_Gen_Comp_Stat_Avg_Num_Compressions;
      public ushort m_QcprSession_Gen_Comp_Stat_Min_Num_Compressions_Per_Cycle;
      public ushort m_QcprSession_Gen_Comp_Stat_Max_Num_Compressions_Per_Cycle;
      public ushort m_QcprSession_Gen_Comp_Stat_Num_Compressions_Inactivity_Periods;
      public ushort m_QcprSession_Gen_Comp_Stat_Num_Compressions_With_No_Errors;
      public ushort m_QcprSession_Gen_Comp_Stat_Hands_On_Time;
      /// <summary>
      /// Percentages are whole bytes, so a cast from 87.6 truncates to 87 and any fraction is lost.
      /// </summary>
      public byte m_QcprSession_Gen_Comp_Stat_Percent_Hands_On_Time;
      public byte m_QcprSession_Hand_Pos_Percent_Comp_With_Correct_HandPos;
      public byte m_QcprSession_Comp_Depth_Stat_Avg;
      /// <summary>
      /// A float standard deviation sits beside a byte average, so the spread keeps decimals while
      /// the average is stored as a whole number.
      /// </summary>
      public float m_QcprSession_Comp_Depth_Stat_Standard_Deviation;
      public byte m_QcprSession_Comp_Depth_Stat_Percent_Adequate;
      public byte m_QcprSession_Comp_Depth_Stat_Percent_Too_Shallow;
      public byte m_QcprSession_Comp_Depth_Stat_Percent_Too_Deep;
      public byte m_QcprSession_Comp_Depth_Stat_Percent_Complete_Release;
      public byte m_QcprSession_Comp_Rate_Stat_Avg;
      public float m_QcprSession_Comp_Rate_Stat_Standard_Deviation;
      public byte m_QcprSession_Comp_Rate_Stat_Percent_Adequate;
      public byte m_QcprSession_Comp_Rate_Stat_Percent_Too_Slow;
      public byte m_QcprSession_Comp_Rate_Stat_Percent_Too_Fast;
      public ushort m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations;
      public ushort m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations_Cycles;
      public ushort m_QcprSession_Gen_Vent_Stat_Avg_Num_Ventilations;
      public ushort m_QcprSession_Gen_Vent_Stat_Min_Num_Ventilations_Per_Cycle;
      public ushort m_QcprSession_Gen_Vent_Stat_Max_Num_Ventilations_Per_Cycle;
      public ushort m_QcprSession_Gen_Vent_Stat_Avg_Inflation_Time;
      public ushort m_QcprSession_Vent_Vol_Stat_Avg_Volume;
      public float m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Volume;
      public byte m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Volume;
      public byte m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Too_Low_Volume;
      public byte m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Too_High_Volume;
      public byte m_QcprSession_Vent_Vol_Stat_Avg_Rate;
      public float m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Rate;
      public byte m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Rate;
      public byte m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Slow;
      public byte m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Fast;
  }
}
