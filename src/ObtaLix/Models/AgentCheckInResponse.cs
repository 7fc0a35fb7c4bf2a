namespace ObtaLix.Models;

/// <summary>
/// Resposta do check-in: tarefas pendentes e atualização oferecida.
/// </summary>
public class AgentCheckInResponse
{
    public List<TaskInfo> Tasks { get; set; } = new();
    public UpdateInfo? Update { get; set; }
}
