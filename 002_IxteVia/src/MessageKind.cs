/*
 * Names the four kinds of message: user, agent, system and error.
 */
namespace IxteVia;

public enum MessageKind { User, Agent, System, Error }
