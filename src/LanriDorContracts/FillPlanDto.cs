/*
 * Immutable record of four integer counts; nothing here enforces any relation between them.
 */
namespace LanriDor.Contracts;

public record FillPlanDto(int Count, int Short, int Spare, int Filled);
