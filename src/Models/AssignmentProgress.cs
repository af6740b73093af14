/*
 * Holds an assignment plan and its progress fields for data contract serialization; ToString shows
 * the plan's title, or a fixed label when no plan is set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// Прогресс выполнения и проверки задания.
    /// </summary>
    [DataContract]
    public sealed class AssignmentProgress
    {
        [DataMember] public AssignmentPlan Plan;
        [DataMember] public int Current;
        [DataMember] public List<string> Marks;
        [DataMember] public bool Compact;
        /// <summary>
        /// DataContractSerializer skips constructors and initializers, so when this member is
        /// missing from the data it still ends up false.
        /// </summary>
        [DataMember] public bool AutoCheck = false;
        public override string ToString() { return Plan == null ? "Задание" : Plan.Title; }
    }
}
