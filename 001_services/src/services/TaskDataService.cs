using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

internal static class TaskServiceHelper
{
    public static TaskDataService CreateDataService() =>
        new(TaskService.ResolveDataPath());
}
