// Stand-in for VampireCommandFramework: command attributes, the command context, and the registry
// that runs ".group command args" chat messages through its own Harmony prefix on the game's
// ChatMessageSystem, under the framework's own Harmony id.
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace VampireCommandFramework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandGroupAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string name, string description = null) => Name = name;

        public string Name { get; }
    }

    public class VChatEvent(Entity senderUserEntity, User user)
    {
        public Entity SenderUserEntity { get; } = senderUserEntity;
        public User User { get; } = user;
    }

    public class ChatCommandContext(VChatEvent chatEvent)
    {
        public VChatEvent Event { get; } = chatEvent;

        public void Reply(string message) => Console.WriteLine($"[to {Event.User.CharacterName}] {message}");
    }

    public static class CommandRegistry
    {
        private static readonly Dictionary<string, MethodInfo> commands = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The framework's chat hook is patched in once, whoever registers first.</summary>
        static CommandRegistry() => new Harmony("gg.deca.VampireCommandFramework").Patch(
            AccessTools.Method(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate)),
            prefix: new HarmonyMethod(typeof(CommandRegistry), nameof(Prefix)));

        /// <summary>Registers the static [Command] methods of the calling assembly's [CommandGroup] classes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterAll()
        {
            foreach (Type type in Assembly.GetCallingAssembly().GetTypes())
            {
                if (type.GetCustomAttribute<CommandGroupAttribute>() is not { } group) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (method.GetCustomAttribute<CommandAttribute>() is { } command) commands[$"{group.Name} {command.Name}"] = method;
                }
            }
        }

        /// <summary>
        /// Runs each registered command found in chat, its words after the command name filling the
        /// string parameters in order (missing ones take their defaults), and takes the message out of chat.
        /// </summary>
        private static void Prefix(ChatMessageSystem __instance)
        {
            EntityManager entityManager = __instance.EntityManager;
            foreach (Entity message in __instance.__query_661171423_0.ToEntityArray(Allocator.Temp))
            {
                string[] words = entityManager.GetComponentData<ChatMessageEvent>(message).MessageText.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || !words[0].StartsWith('.') || !commands.TryGetValue($"{words[0][1..]} {words[1]}", out MethodInfo method)) continue;
                Entity sender = entityManager.GetComponentData<FromCharacter>(message).User;
                ChatCommandContext ctx = new(new VChatEvent(sender, entityManager.GetComponentData<User>(sender)));
                ParameterInfo[] parameters = method.GetParameters();
                entityManager.DestroyEntity(message);
                if (words.Length - 1 > parameters.Length)
                {
                    ctx.Reply("Too many arguments.");
                    continue;
                }
                object[] args = parameters.Select((p, i) => i == 0 ? ctx : i + 1 < words.Length ? words[i + 1] : p.DefaultValue).ToArray();
                try
                {
                    method.Invoke(null, args);
                }
                catch (TargetInvocationException e)
                {
                    ctx.Reply($"The command failed: {e.InnerException?.Message}");
                }
            }
        }
    }
}
