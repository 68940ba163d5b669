/*
 * Detects whether QCPR guideline settings have changed by comparing current compression or
 * ventilation objects with stored copies. GuidelineServiceData nests small snapshot classes, each
 * holding one group of settings, and pairs each with a Compare method that checks only that group
 * against the current object. A null snapshot counts as a change. GuidelineComparer instead
 * compares two whole objects of the same type, field by field. Each method returns true only when
 * every field it checks is equal, and it turns any exception into false.
 */
using System;

namespace BLECommServer
{
    public class GuidelineServiceData
    {       

        /// <summary>
        /// Stored copy of the compression depth limits and the score-penalty flag, checked by
        /// GuidelineCompressionDepthCompare.
        /// </summary>
        public class GuidelineCompressionDepth
        {
            public byte m_DepthLowerLimit;
            public byte m_DepthUpperLimit;
            public bool m_ScorePenalty;
        }
        /// <summary>
        /// Returns true only when the lower limit, upper limit and penalty flag all match the
        /// stored copy. A null prevObj means nothing was stored yet, so the method returns false
        /// and callers see it as a change.
        /// </summary>
        public bool GuidelineCompressionDepthCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionDepth prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                // Example: stored limits 50 and 60 with penalty true, against current 50 and 60
                // with penalty false, fail the third test, so IsEqual stays false.
                if ((currentObj.m_QcprGuidelineCompression_Depth_Lower_Limit == prevObj.m_DepthLowerLimit) &&
                    (currentObj.m_QcprGuidelineCompression_Depth_Upper_Limit == prevObj.m_DepthUpperLimit) &&
                    (currentObj.m_QcprGuidelineCompression_Score_Penalty == prevObj.m_ScorePenalty))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                // Any exception while reading the fields ends here and is reported as not equal,
                // which callers cannot tell apart from a real difference.
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored copy of a single setting, the accepted release depth.
        /// </summary>
        public class GuidelineCompressionRelease
        {
            public byte m_AcceptedReleaseDepth;
        }

        /// <summary>
        /// Uses the same pattern as the depth check, reduced to the one release-depth field: a null
        /// snapshot gives false and a match gives true.
        /// </summary>
        public bool GuidelineCompressionReleaseCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionRelease prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineCompression_Accepted_Release_Depth == prevObj.m_AcceptedReleaseDepth))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored lower and upper compression-rate limits.
        /// </summary>
        public class GuidelineCompressionRate
        {
            public byte m_CompRateLowerLimit;
            public byte m_CompRateUpperLimit;
        }

        /// <summary>
        /// Both rate limits must match. Changing only the upper one, for example from 100–120 to
        /// 100–125, returns false.
        /// </summary>
        public bool GuidelineCompressionRateCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionRate prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineCompression_Rate_LowerLimit == prevObj.m_CompRateLowerLimit) &&
                    (currentObj.m_QcprGuidelineCompression_Rate_UpperLimit == prevObj.m_CompRateUpperLimit))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored copy of seven bytes: three minimum flow-time percentages (single rescuer, two
        /// rescuers, compressions only) and four feedback-level timeouts, levels 0 to 3.
        /// </summary>
        public class GuidelineCompressionInactivity
        {
            public byte m_FlowTimeSingleRescuer;
            public byte m_FlowTimeTwoRescuer;
            public byte m_FlowTimeCompOnly;
            public byte m_FBLevel0Timeout;
            public byte m_FBLevel1Timeout;
            public byte m_FBLevel2Timeout;
            public byte m_FBLevel3Timeout;
        }

        /// <summary>
        /// The seven tests are chained with &amp;&amp;, so evaluation stops at the first mismatch.
        /// A difference in any single field, such as only the level 2 timeout, returns false.
        /// </summary>
        public bool GuidelineCompressionInactivityCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionInactivity prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer == prevObj.m_FlowTimeSingleRescuer) &&
                    (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer == prevObj.m_FlowTimeTwoRescuer) &&
                    (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only == prevObj.m_FlowTimeCompOnly) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning == prevObj.m_FBLevel0Timeout) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert == prevObj.m_FBLevel1Timeout) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert == prevObj.m_FBLevel2Timeout) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert == prevObj.m_FBLevel3Timeout))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored compressions per cycle. The compressions-only count is a UInt16, while the two
        /// rescuer counts are bytes.
        /// </summary>
        public class GuidelineCompressionCount
        {
            public byte m_CompNumSingleRescuer;
            public byte m_CompNumTwoRescuer;
            public UInt16 m_PerCycleComp;
        }

        /// <summary>
        /// Returns true only when both rescuer counts and the compressions-only count equal the
        /// stored ones.
        /// </summary>
        public bool GuidelineCompressionCountCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionCount prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer == prevObj.m_CompNumSingleRescuer) &&
                    (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer == prevObj.m_CompNumTwoRescuer) &&
                    (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only == prevObj.m_PerCycleComp))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored flag for whether hand position is scored.
        /// </summary>
        public class GuidelineCompressionHandPos
        {
            public bool m_ScoreOnHandPos;
        }

        /// <summary>
        /// Compares the single hand-position scoring flag; a null snapshot returns false.
        /// </summary>
        public bool GuidelineCompressionHandPosCompare(QCPRGuideLineCompression currentObj, GuidelineCompressionHandPos prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineCompression_Score_On_HandPos == prevObj.m_ScoreOnHandPos))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored ventilation volume limits, held as UInt16 rather than as bytes like the
        /// compression limits.
        /// </summary>
        public class GuidelineVentVolume
        {
            public UInt16 m_VentVolLowerLimit;
            public UInt16 m_VentVolUpperLimit;
        }

        /// <summary>
        /// Takes a ventilation object rather than a compression one; both volume limits must match.
        /// </summary>
        public bool GuidelineVentVolumeCompare(QCPRGuideLineVentilation currentObj, GuidelineVentVolume prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit == prevObj.m_VentVolLowerLimit) &&
                    (currentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit == prevObj.m_VentVolUpperLimit))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored ventilation rate limits. The compare method reads the current values from the
        /// Only_Lower_Limit and Only_Upper_Limit fields.
        /// </summary>
        public class GuidelineVentRate
        {
            public byte m_VentVolRateLowerLimit;
            public byte m_VentVolRateUpperLimit;
        }

        /// <summary>
        /// Returns true when both rate limits match; a null snapshot returns false.
        /// </summary>
        public bool GuidelineVentRateCompare(QCPRGuideLineVentilation currentObj, GuidelineVentRate prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineVentilation_Only_Lower_Limit == prevObj.m_VentVolRateLowerLimit) &&
                    (currentObj.m_QcprGuidelineVentilation_Only_Upper_Limit == prevObj.m_VentVolRateUpperLimit))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Stored ventilations per cycle for one and two rescuers, plus a UInt16 minimum for the
        /// ventilations-only mode.
        /// </summary>
        public class GuidelineVentCount
        {
            public byte m_VentNumSingleRescuer;
            public byte m_VentNumTwoRescuer;
            public UInt16 m_VentNumOnly;
        }

        /// <summary>
        /// Returns true only when all three ventilation counts match the stored copy.
        /// </summary>
        public bool GuidelineVentCountCompare(QCPRGuideLineVentilation currentObj, GuidelineVentCount prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer == prevObj.m_VentNumSingleRescuer) &&
                    (currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer == prevObj.m_VentNumTwoRescuer) &&
                    (currentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only == prevObj.m_VentNumOnly))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }
            return IsEqual;
        }

        /// <summary>
        /// Only the level 3 high-alert timeout is kept for ventilation, whereas the compression
        /// side keeps four levels.
        /// </summary>
        public class GuidelineVentInactivity
        {
            public byte m_VentFBLevel3Timeout;
        }

        /// <summary>
        /// Compares that one timeout; a null snapshot returns false.
        /// </summary>
        public bool GuidelineVentInactivityCompare(QCPRGuideLineVentilation currentObj, GuidelineVentInactivity prevObj)
        {
            bool IsEqual = false;
            try
            {
                if (prevObj == null)
                    return (false);

                if ((currentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert == prevObj.m_VentFBLevel3Timeout))
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

    }

    /// <summary>
    /// Compares two complete guideline objects of the same type, unlike the partial snapshots in
    /// GuidelineServiceData.
    /// </summary>
    class GuidelineComparer
    {
        /// <summary>
        /// Returns true only when the number, user-defined flag, year, organization, region,
        /// patient age and modified day, month and year all match. There is no explicit null test:
        /// any exception while reading either object is caught and yields false.
        /// </summary>
        public bool GuidelineDescriptionCompare(QCPRGuideLineDescriptionStructure currentObj, QCPRGuideLineDescriptionStructure prevObj)
        {
            bool IsEqual = false;
            try
            {
                if ((currentObj.m_QcprGuidelineDescription_Number == prevObj.m_QcprGuidelineDescription_Number) &&
                    (currentObj.m_IsQcprGuidelineDescription_UserDefined == prevObj.m_IsQcprGuidelineDescription_UserDefined) &&
                    (currentObj.m_QcprGuidelineDescription_Year == prevObj.m_QcprGuidelineDescription_Year) &&
                    (currentObj.m_QcprGuidelineDescription_Organization == prevObj.m_QcprGuidelineDescription_Organization) &&
                    (currentObj.m_QcprGuidelineDescription_GeographicRegion == prevObj.m_QcprGuidelineDescription_GeographicRegion) &&
                    (currentObj.m_QcprGuidelineDescription_PatientAge == prevObj.m_QcprGuidelineDescription_PatientAge) &&
                    (currentObj.m_QcprGuidelineDescription_ModifiedDay == prevObj.m_QcprGuidelineDescription_ModifiedDay) &&
                    (currentObj.m_QcprGuidelineDescription_ModifiedMonth == prevObj.m_QcprGuidelineDescription_ModifiedMonth) &&
                    (currentObj.m_QcprGuidelineDescription_ModifiedYear == prevObj.m_QcprGuidelineDescription_ModifiedYear)
                    )
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Checks in one expression the same 17 compression fields that the GuidelineServiceData
        /// snapshots cover together. It returns true only if every one of them matches.
        /// </summary>
        public bool GuidelineCompressionCompare(QCPRGuideLineCompression currentObj, QCPRGuideLineCompression prevObj)
        {
            bool IsEqual = false;
            try
            {
                if ((currentObj.m_QcprGuidelineCompression_Depth_Lower_Limit == prevObj.m_QcprGuidelineCompression_Depth_Lower_Limit) &&
                    (currentObj.m_QcprGuidelineCompression_Depth_Upper_Limit == prevObj.m_QcprGuidelineCompression_Depth_Upper_Limit) &&
                    (currentObj.m_QcprGuidelineCompression_Score_Penalty == prevObj.m_QcprGuidelineCompression_Score_Penalty) &&
                    (currentObj.m_QcprGuidelineCompression_Accepted_Release_Depth == prevObj.m_QcprGuidelineCompression_Accepted_Release_Depth) &&
                    (currentObj.m_QcprGuidelineCompression_Rate_LowerLimit == prevObj.m_QcprGuidelineCompression_Rate_LowerLimit) &&
                    (currentObj.m_QcprGuidelineCompression_Rate_UpperLimit == prevObj.m_QcprGuidelineCompression_Rate_UpperLimit) &&
                    (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer == prevObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer) &&
                    (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer == prevObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer) &&
                    (currentObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only == prevObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning == prevObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert == prevObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert == prevObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert) &&
                    (currentObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert == prevObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert) &&
                    (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer == prevObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer) &&
                    (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer == prevObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer) &&
                    (currentObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only == prevObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only) &&
                    (currentObj.m_QcprGuidelineCompression_Score_On_HandPos == prevObj.m_QcprGuidelineCompression_Score_On_HandPos)
                    )
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                // A failure while reading either object counts as a difference.
                IsEqual = false;
            }

            return IsEqual;
        }

        /// <summary>
        /// Compares 13 ventilation fields. These include the inflation-time limits and the three
        /// pre-ventilation fields, which none of the GuidelineServiceData snapshots hold, so in
        /// this file only this method notices changes to them.
        /// </summary>
        public bool GuidelineVentilationCompare(QCPRGuideLineVentilation currentObj, QCPRGuideLineVentilation prevObj)
        {
            bool IsEqual = false;
            try
            {
                if ((currentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit == prevObj.m_QcprGuidelineVentilation_Volume_Lower_Limit) &&
                    (currentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit == prevObj.m_QcprGuidelineVentilation_Volume_Upper_Limit) &&
                    (currentObj.m_QcprGuidelineVentilation_Only_Lower_Limit == prevObj.m_QcprGuidelineVentilation_Only_Lower_Limit) &&
                    (currentObj.m_QcprGuidelineVentilation_Only_Upper_Limit == prevObj.m_QcprGuidelineVentilation_Only_Upper_Limit) &&
                    (currentObj.m_QcprGuidelineVentilation_Inflation_Time_Lower_Limit == prevObj.m_QcprGuidelineVentilation_Inflation_Time_Lower_Limit) &&
                    (currentObj.m_QcprGuidelineVentilation_Inflation_Time_Upper_Limit == prevObj.m_QcprGuidelineVentilation_Inflation_Time_Upper_Limit) &&
                    (currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer == prevObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer) &&
                    (currentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer == prevObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer) &&
                    (currentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only == prevObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only) &&
                    (currentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert == prevObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert) &&
                    (currentObj.m_QcprGuidelineVentilation_Pre_Usage == prevObj.m_QcprGuidelineVentilation_Pre_Usage) &&
                    (currentObj.m_QcprGuidelineVentilation_Pre_Min_Number == prevObj.m_QcprGuidelineVentilation_Pre_Min_Number) &&
                    (currentObj.m_QcprGuidelineVentilation_Pre_Max_Number == prevObj.m_QcprGuidelineVentilation_Pre_Max_Number)
                    )
                    IsEqual = true;
            }
            catch (Exception ex)
            {
                IsEqual = false;
            }

            return IsEqual;
        }
    }
    

}
