/*
 * Holds two plain data records: one pairs a rule name with a label position and its point sets,
 * the other pairs a rule name with an alarm count.
 */
using System.Collections.Generic;

using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace DrasaLin.Client
{
    public class RuleList
    {
        public string RuleName { get; set; }//规则
        public Point RuleNamePoint { get; set; }//规则位置
        /// <summary>
        /// A single rule can hold several separate point sets, and the list stays null until it is
        /// assigned.
        /// </summary>
        public List<PointCollection> RulePoints { get; set; }//规则点集合
    }

    public class RuleAlarm
    {
        public string RuleName { get; set; }//规则
        public int AlarmCount { get; set; }//报警次数
    }
}
