/*
 * Plain data holder with no behaviour that groups one work's kind, number, topic, practical flag,
 * course, student profile and format template.
 */
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    internal sealed class SkeletonSpec
    {
        public WorkKind Kind;
        public string Number;
        public string Topic;
        public bool Practical;
        public Course Course;
        public StudentProfile Profile;
        public FormatTemplate Template;
    }
}
