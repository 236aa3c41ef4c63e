/*
 * Provides a modal window for creating a new task or editing an existing one. The constructor used
 * decides the mode: the date-only one leaves _task null, while the other keeps the given task and
 * later edits it in place. All controls are filled in OnLoaded. The priority and status button
 * rows are rebuilt there, and their highlight is redrawn from _selectedPriority and
 * _selectedStatus after every click. OnSaveClick reads the controls and either updates the
 * existing task or adds a new one through TaskService, then closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskBoard.Models;
using TaskBoard.Services;
using TaskStatus = TaskBoard.Models.TaskStatus;

namespace TaskBoard
{
    public partial class TaskDialog : Window
    {
        /// <summary>
        /// Each dialog creates its own TaskService instance, and saving goes through it.
        /// </summary>
        private readonly TaskService _taskService = new TaskService();
        private readonly TaskItem? _task;
        private readonly DateTime _defaultDate;
        /// <summary>
        /// These defaults are what a new task gets unless the user clicks another button; in edit
        /// mode OnLoaded overwrites them from the task.
        /// </summary>
        private string _selectedPriority = "P1";
        private TaskStatus _selectedStatus = TaskStatus.Todo;

        /// <summary>
        /// Each entry becomes one button whose Tag holds the priority text, and UpdatePriorityPanel
        /// compares that Tag with _selectedPriority.
        /// </summary>
        private readonly List<string> _priorities = new() { "P0", "P1", "P2", "P3" };
        /// <summary>
        /// Each tuple becomes one pill button labelled with icon and name, and the status value is
        /// stored as the button's Tag.
        /// </summary>
        private readonly List<(TaskStatus status, string name, string icon)> _statuses = new()
        {
            (TaskStatus.Todo, "待开始", "🥛"),
            (TaskStatus.InProgress, "进行中", "⏳"),
            (TaskStatus.Done, "已完成", "✅"),
            (TaskStatus.Stuck, "已停滞", "🛑")
        };

        /// <summary>
        /// Create mode: _task stays null and the given date becomes the preselected date.
        /// </summary>
        public TaskDialog(DateTime date)
        {
            InitializeComponent();
            _defaultDate = date;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Edit mode: the same TaskItem object is kept, and saving writes the new values straight
        /// into it.
        /// </summary>
        public TaskDialog(TaskItem task)
        {
            InitializeComponent();
            _task = task;
            _defaultDate = task.Date;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The project list must be set before SelectedItem is assigned, and the button rows
            // must exist before the Update calls below walk their children.
            SetupProjectComboBox();
            SetupPriorityPanel();
            SetupStatusPanel();

            if (_task != null)
            {
                DialogTitleTextBlock.Text = "编辑任务";
                NameTextBox.Text = _task.Name;
                // This match works for a project outside the defaults because SetupProjectComboBox
                // appended it; a blank project matches nothing and leaves the box empty.
                ProjectComboBox.SelectedItem = _task.Project;
                // A null or empty PriorityClass falls back to P1 so that one button is
                // highlighted.
                _selectedPriority = string.IsNullOrEmpty(_task.PriorityClass) ? "P1" : _task.PriorityClass;
                _selectedStatus = _task.StatusEnum;
                TaskDatePicker.SelectedDate = _task.Date;
                PreviousStepTextBox.Text = _task.PreviousStep ?? "";
                NextStepTextBox.Text = _task.NextStep ?? "";
            }
            else
            {
                TaskDatePicker.SelectedDate = _defaultDate;
                // Preselects the first default project for a new task.
                ProjectComboBox.SelectedIndex = 0;
            }

            UpdatePriorityPanel();
            UpdateStatusPanel();
        }

        private void SetupProjectComboBox()
        {
            // Uses the shared default list unless the task being edited has a non-blank project
            // not in it. In that case a copy with that project appended is used, so the current
            // value stays selectable.
            ProjectComboBox.ItemsSource = _task is null || string.IsNullOrWhiteSpace(_task.Project) || TaskService.DefaultProjects.Contains(_task.Project)
                ? TaskService.DefaultProjects
                : TaskService.DefaultProjects.Append(_task.Project).ToList();
        }

        private void SetupPriorityPanel()
        {
            PriorityPanel.Children.Clear();
            foreach (var priority in _priorities)
            {
                var btn = new Button
                {
                    Content = priority,
                    Tag = priority,
                    Width = 44,
                    Height = 44,
                    Margin = new Thickness(0, 0, 8, 0),
                    Style = FindResource("AppleSecondaryButtonStyle") as Style,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold
                };
                btn.Click += OnPriorityClick;
                PriorityPanel.Children.Add(btn);
            }
        }

        private void OnPriorityClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string priority)
            {
                _selectedPriority = priority;
                UpdatePriorityPanel();
            }
        }

        private void UpdatePriorityPanel()
        {
            // Casts every child to Button, which holds because SetupPriorityPanel adds only
            // buttons.
            foreach (Button btn in PriorityPanel.Children)
            {
                var priority = btn.Tag as string;
                bool isSelected = priority == _selectedPriority;

                // The selected button is filled with its priority colour and shows white text
                // without a border. The others get a gray background with coloured text and a
                // 2-pixel coloured border.
                btn.Background = isSelected ? GetPriorityBrush(priority) : FindResource("SystemGray6Brush") as Brush;
                btn.Foreground = isSelected ? Brushes.White : GetPriorityBrush(priority);
                btn.BorderThickness = isSelected ? new Thickness(0) : new Thickness(2);
                btn.BorderBrush = GetPriorityBrush(priority);
            }
        }

        private Brush GetPriorityBrush(string? p)
        {
            // Null or any unknown text gets the gray brush. Lower-case values such as "p2" still
            // map to their priority colour.
            return p?.ToUpperInvariant() switch
            {
                "P0" => FindResource("PriorityP0Brush") as Brush,
                "P1" => FindResource("PriorityP1Brush") as Brush,
                "P2" => FindResource("PriorityP2Brush") as Brush,
                "P3" => FindResource("PriorityP3Brush") as Brush,
                _ => FindResource("SystemGrayBrush") as Brush
            };
        }

        private void SetupStatusPanel()
        {
            StatusPanel.Children.Clear();
            foreach (var (status, name, icon) in _statuses)
            {
                var btn = new Button
                {
                    Content = $"{icon} {name}",
                    Tag = status,
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 8, 0),
                    Style = FindResource("ApplePillButtonStyle") as Style,
                    FontSize = 13,
                    FontWeight = FontWeights.Medium
                };
                btn.Click += OnStatusClick;
                StatusPanel.Children.Add(btn);
            }
        }

        private void OnStatusClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TaskStatus status)
            {
                _selectedStatus = status;
                UpdateStatusPanel();
            }
        }

        private void UpdateStatusPanel()
        {
            foreach (Button btn in StatusPanel.Children)
            {
                // The direct cast relies on SetupStatusPanel having put a TaskStatus in every
                // button's Tag.
                var status = (TaskStatus)btn.Tag;
                bool isSelected = status == _selectedStatus;
                var brush = GetStatusBrush(status);

                // Unlike the priority row, both states have no border; only the background and
                // text colours swap.
                if (isSelected)
                {
                    btn.Background = brush;
                    btn.Foreground = Brushes.White;
                    btn.BorderThickness = new Thickness(0);
                }
                else
                {
                    btn.Background = FindResource("SystemGray6Brush") as Brush;
                    btn.Foreground = brush;
                    btn.BorderThickness = new Thickness(0);
                }
            }
        }

        private Brush GetStatusBrush(TaskStatus status)
        {
            return status switch
            {
                TaskStatus.Todo => FindResource("StatusTodoBrush") as Brush,
                TaskStatus.InProgress => FindResource("StatusInProgressBrush") as Brush,
                TaskStatus.Done => FindResource("StatusDoneBrush") as Brush,
                TaskStatus.Stuck => FindResource("StatusStuckBrush") as Brush,
                _ => FindResource("StatusTodoBrush") as Brush
            };
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // The name is trimmed first, so input made only of spaces is rejected and a valid name
            // is stored without outer whitespace.
            var name = NameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("请输入任务名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Falls back to the first default project when nothing is selected, for example when
            // an edited task had a blank project.
            var project = ProjectComboBox.SelectedItem as string ?? TaskService.DefaultProjects[0];
            // Keeps the opening date if the picker was cleared.
            var date = TaskDatePicker.SelectedDate ?? _defaultDate;
            var previousStep = PreviousStepTextBox.Text.Trim();
            var nextStep = NextStepTextBox.Text.Trim();

            // The task is only changed here on save, so cancelling or closing leaves the edited
            // task untouched.
            if (_task != null)
            {
                _task.Name = name;
                _task.Project = project;
                _task.PriorityClass = _selectedPriority;
                _task.StatusEnum = _selectedStatus;
                _task.Date = date;
                _task.PreviousStep = previousStep;
                _task.NextStep = nextStep;
                _taskService.UpdateTask(_task);
            }
            else
            {
                var newTask = new TaskItem
                {
                    Name = name,
                    Project = project,
                    PriorityClass = _selectedPriority,
                    StatusEnum = _selectedStatus,
                    Date = date,
                    PreviousStep = previousStep,
                    NextStep = nextStep
                };
                _taskService.AddTask(newTask);
            }

            // The caller's ShowDialog returns true only on this path, which tells it that
            // something was saved.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnCopyToPreviousClick(object sender, RoutedEventArgs e)
        {
            // Overwrites the previous-step text with the current next-step text.
            PreviousStepTextBox.Text = NextStepTextBox.Text;
        }

        private void OnBackgroundClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click whose source is the background element itself dismisses the dialog.
            // Clicks that bubble up from controls inside it have a different Source and are
            // ignored.
            if (e.Source == sender)
            {
                DialogResult = false;
                Close();
            }
        }
    }
}
