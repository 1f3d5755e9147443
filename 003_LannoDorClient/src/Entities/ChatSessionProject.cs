namespace LannoDor.Client.Entities;

public class ChatSessionProject
{
}
