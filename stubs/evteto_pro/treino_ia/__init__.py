"""Stand-in do pacote treino_ia do EvteTo Pro (so a sala dos agentes)."""
