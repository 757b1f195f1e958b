// Substituto da biblioteca do fabricante (Solribex.Maquina.Embarcado): o pedido que guarda no cadastro a
// configuracao teorica (do lugar) de um motor posicional.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;

public sealed record ConfigurarControladorMotorPosicionalTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Componente,
    ConfiguracaoControladorMotorPosicional Configuracao, object? Extra = null) : IMensagem<AvisosControladorMotorPosicionalTeorico>;
