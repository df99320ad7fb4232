/*
 * Keeps one set of grade-curve settings per offering in grade_curve_settings and turns it into
 * curved minimum scores per letter grade. GetSettings reads the row, or builds zero-offset
 * defaults when there is none, and SaveSettings upserts it; per-grade offsets are stored as a JSON
 * object. GetAdjustedThresholds takes the scale from LetterGradeService, leaving out F. It spreads
 * minimums from the top grade down to a chosen end grade along a curve shaped by N1 and N2, then
 * adds the global and per-grade offsets. Grades below the end grade are pinned to its threshold.
 * The result is meant for LetterGradeService's two-argument GetLetterGrade.
 */
using GradeManagerWpf.Database;
using GradeManagerWpf.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GradeManagerWpf.Services
{
    public class GradeCurveService
    {
        public GradeCurveSettings GetSettings(long offeringId)
        {
            using var connection = DatabaseManager.GetConnection();
            using var command = connection.CreateCommand();

            command.CommandText =
                @"SELECT
                    n1,
                    n2,
                    offset,
                    distribution_end_grade,
                    grade_offsets
                FROM grade_curve_settings
                WHERE offering_id = $offeringId;";

            command.Parameters.AddWithValue("$offeringId", offeringId);

            using var reader = command.ExecuteReader();

            // With no saved row, only the per-grade offsets are filled in, as zeros for A through
            // D. Every other setting is whatever a new GradeCurveSettings holds.
            if (!reader.Read())
                return CreateDefaultSettings();

            // Columns are read by position, in SELECT order. A stored JSON "null" deserializes to
            // null and is replaced by an empty dictionary.
            string gradeOffsetsJson = reader.GetString(4);

            Dictionary<string, int> gradeOffsets =
                JsonSerializer.Deserialize<Dictionary<string, int>>(gradeOffsetsJson)
                ?? new Dictionary<string, int>();

            return new GradeCurveSettings
            {
                N1 = Convert.ToDecimal(reader.GetDouble(0)),
                N2 = Convert.ToDecimal(reader.GetDouble(1)),
                Offset = reader.GetInt32(2),
                DistributionEndGrade = reader.GetString(3),
                GradeOffsets = gradeOffsets
            };
        }

        public void SaveSettings(long offeringId, GradeCurveSettings settings)
        {
            using var connection = DatabaseManager.GetConnection();
            using var command = connection.CreateCommand();

            // Produces a JSON object keyed by letter grade, e.g. {"A":2,"B+":-1}.
            string gradeOffsetsJson =
                JsonSerializer.Serialize(settings.GradeOffsets);

            // Upsert keyed on offering_id, so an offering has at most one settings row and saving
            // again overwrites all five values. ON CONFLICT(offering_id) requires a unique
            // constraint on that column.
            command.CommandText =
                @"INSERT INTO grade_curve_settings (
                    offering_id,
                    n1,
                    n2,
                    offset,
                    distribution_end_grade,
                    grade_offsets
                )
                VALUES (
                    $offeringId,
                    $n1,
                    $n2,
                    $offset,
                    $endGrade,
                    $gradeOffsets
                )
                ON CONFLICT(offering_id) DO UPDATE SET
                    n1 = excluded.n1,
                    n2 = excluded.n2,
                    offset = excluded.offset,
                    distribution_end_grade = excluded.distribution_end_grade,
                    grade_offsets = excluded.grade_offsets;";

            command.Parameters.AddWithValue("$offeringId", offeringId);
            command.Parameters.AddWithValue("$n1", settings.N1);
            command.Parameters.AddWithValue("$n2", settings.N2);
            command.Parameters.AddWithValue("$offset", settings.Offset);
            command.Parameters.AddWithValue(
                "$endGrade",
                settings.DistributionEndGrade
            );
            command.Parameters.AddWithValue(
                "$gradeOffsets",
                gradeOffsetsJson
            );

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// F is left out, matching GetAdjustedThresholds, which never curves F.
        /// </summary>
        private static GradeCurveSettings CreateDefaultSettings()
        {
            var settings = new GradeCurveSettings();

            string[] grades =
            {
                "A",
                "A-",
                "B+",
                "B",
                "B-",
                "C+",
                "C",
                "C-",
                "D+",
                "D"
            };

            foreach (string grade in grades)
            {
                settings.GradeOffsets[grade] = 0;
            }

            return settings;
        }
        /// <summary>
        /// Convenience overload: it loads the stored settings, or the defaults, and curves them.
        /// </summary>
        public Dictionary<string, decimal> GetAdjustedThresholds(
            long offeringId)
        {
            GradeCurveSettings settings = GetSettings(offeringId);

            return GetAdjustedThresholds(settings);
        }

        public Dictionary<string, decimal> GetAdjustedThresholds(
            GradeCurveSettings settings)
        {
            LetterGradeService letterGradeService =
                new LetterGradeService();

            // The scale arrives ordered by minimum score, highest first, so index 0 is the top
            // grade and indexes grow toward lower grades.
            List<LetterGradeItem> grades = letterGradeService
                .GetAllLetterGrades()
                .Where(g => g.LetterGrade != "F")
                .ToList();

            Dictionary<string, decimal> thresholds =
                new Dictionary<string, decimal>();

            if (grades.Count == 0)
                return thresholds;

            int endIndex = grades.FindIndex(
                g => g.LetterGrade == settings.DistributionEndGrade
            );

            // If the end grade is not on the scale, the stored minimums are returned unchanged,
            // with neither the global nor the per-grade offsets applied.
            if (endIndex < 0)
            {
                foreach (LetterGradeItem grade in grades)
                {
                    thresholds[grade.LetterGrade] = grade.MinimumScore;
                }

                return thresholds;
            }

            // The curved block runs from the top grade down to the end grade, both included.
            List<LetterGradeItem> distributedGrades =
                grades.Take(endIndex + 1).ToList();

            decimal highestThreshold =
                distributedGrades[0].MinimumScore;

            decimal lowestThreshold =
                distributedGrades[^1].MinimumScore;

            int count = distributedGrades.Count;

            /* Distribute thresholds above the selected lower grade. */
            for (int i = 0; i < count; i++)
            {
                decimal baseThreshold;

                // Count is 1 when the end grade is the top grade. Interpolating would then divide
                // by zero, so that grade keeps its minimum and gets only the offsets.
                if (count == 1)
                {
                    baseThreshold = highestThreshold + settings.Offset;
                }
                else
                {
                    decimal t =
                        (decimal)i / (count - 1);

                    // The factor is (1 - t^N2)^(1/N1). It falls from 1 at t=0 to 0 at t=1, so the
                    // top grade keeps the highest minimum and the end grade keeps its own. N1=N2=1
                    // gives a straight line, 1 - t. With N1=1 and N2=2, t=0.5 gives 0.75 rather
                    // than 0.5, which lifts the middle grades. With positive N1 and N2 the factor
                    // stays within [0, 1].
                    double curveFactor = Math.Pow(
                        1.0 - Math.Pow((double)t, (double)settings.N2),
                        1.0 / (double)settings.N1
                    );

                    // Example: the top minimum is 90, the end minimum is 70, there are five
                    // grades, and N1=N2=1. The factors 1, .75, .5, .25, 0 give 90, 85, 80, 75, 70,
                    // and the offsets are added afterwards. The factor is a double, so the
                    // result is rounded to the two decimals the settings window shows; otherwise
                    // 85 would come back as 85.000000000000005 and a total of 85 would miss it.
                    baseThreshold = Math.Round(
                        lowestThreshold +
                        ((highestThreshold - lowestThreshold) *
                         (decimal)curveFactor),
                        2);

                    baseThreshold += settings.Offset;
                }

                /* Apply this grade's own offset. */
                baseThreshold +=
                    settings.GradeOffsets.TryGetValue(
                        distributedGrades[i].LetterGrade,
                        out int ownOffset)
                        ? ownOffset
                        : 0;

                thresholds[distributedGrades[i].LetterGrade] = baseThreshold;
            }

            /*
             * Grades below the distribution end do not use the normal curve.
             * Each one is anchored to the threshold of the distribution end
             * grade plus its own offset.
             */
            if (endIndex < grades.Count - 1)
            {
                // The anchor already includes the global offset and the end grade's own offset. A
                // lower grade with zero offset ties with the end grade, and GetLetterGrade's
                // highest-first walk gives that tie to the end grade.
                decimal anchorThreshold =
                    thresholds[grades[endIndex].LetterGrade];

                foreach (
                    LetterGradeItem grade in
                    grades.Skip(endIndex + 1)
                )
                {
                    int ownOffset =
                        settings.GradeOffsets.TryGetValue(
                            grade.LetterGrade,
                            out int value
                        )
                            ? value
                            : 0;

                    thresholds[grade.LetterGrade] =
                        anchorThreshold + ownOffset;
                }
            }

            // F never appears in the result, so GetLetterGrade falls back to F's stored minimum.
            return thresholds;
        }
    }
}
