/*
 * The outcome of an import: the target offering id and how many students and enrollments were
 * added.
 */
namespace GradeManagerWpf.Models;

public class WelnevikImportResult
{
    public long OfferingId { get; set; }

    public int StudentsAdded { get; set; }

    public int EnrollmentsAdded { get; set; }
}
