/*
 * Maps a numeric total to a letter grade using the letter_grades table. Both GetLetterGrade
 * overloads first round the total up to a whole score. The one-argument version matches that score
 * against stored minimum–maximum ranges. The two-argument version walks the scale from the highest
 * minimum down and returns the first grade whose threshold the score reaches, using the curved
 * threshold when one is given and the stored minimum otherwise. GetAllLetterGrades supplies that
 * ordered scale, which GradeCurveService also curves.
 */
using GradeManagerWpf.Database;
using GradeManagerWpf.Models;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;

namespace GradeManagerWpf.Services
{
    public class LetterGradeService
    {
        public string? GetLetterGrade(decimal total)
        {
            // Rounds up to a whole score: 84.01 becomes 85, while 84 stays 84.
            int normalizedScore =
                (int)decimal.Ceiling(total);

            using var connection =
                DatabaseManager.GetConnection();

            using var command =
                connection.CreateCommand();

            // BETWEEN includes both ends. A score outside every stored range, such as one above
            // the top maximum, finds no row.
            command.CommandText =
                @"SELECT letter_grade
                FROM letter_grades
                WHERE $score BETWEEN minimum_score
                AND maximum_score
                LIMIT 1;";

            command.Parameters.AddWithValue(
                "$score",
                normalizedScore
            );

            // With no matching row, ExecuteScalar returns null, so the method returns null.
            return command.ExecuteScalar() as string;
        }
        public string? GetLetterGrade(
            decimal total,
            Dictionary<string, decimal> adjustedThresholds)
        {
            // Curved thresholds can be fractional: against 84.5, a total of 84.2 rounds to 85 and
            // passes.
            int normalizedScore = (int)decimal.Ceiling(total);

            List<LetterGradeItem> letterGrades =
                GetAllLetterGrades();

            foreach (LetterGradeItem grade in letterGrades)
            {
                decimal threshold =
                    adjustedThresholds.TryGetValue(
                        grade.LetterGrade,
                        out decimal value)
                        ? value
                        : grade.MinimumScore;

                // The first threshold reached wins, so lower grades are never checked once one
                // matches. A score below every threshold, including F's, returns null.
                if (normalizedScore >= threshold)
                {
                    return grade.LetterGrade;
                }
            }

            return null;
        }
        public List<LetterGradeItem> GetAllLetterGrades()
        {
            List<LetterGradeItem> letterGrades =
                new();

            using var connection =
                DatabaseManager.GetConnection();

            using var command =
                connection.CreateCommand();

            // Highest minimum first. Both the threshold walk above and GradeCurveService depend on
            // this order.
            command.CommandText =
                @"SELECT
                    letter_grade,
                    minimum_score,
                    maximum_score,
                    coefficient
                FROM letter_grades
                ORDER BY minimum_score DESC;";

            using var reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                // Minimum and maximum are read as integers, and the stored coefficient is
                // converted to decimal.
                letterGrades.Add(
                    new LetterGradeItem
                    {
                        LetterGrade =
                            reader.GetString(0),

                        MinimumScore =
                            reader.GetInt32(1),

                        MaximumScore =
                            reader.GetInt32(2),

                        Coefficient =
                            System.Convert.ToDecimal(
                                reader.GetDouble(3))
                    });
            }

            return letterGrades;
        }
    }
}
