/*
 * Registers this module's fertilizer controllers, the Isobus controller, their factory and the
 * presentation models with the dependency container. Each is registered as transient, so every
 * resolution yields a new instance. The constructor hands the whole list to
 * ImmutableContainerBuilder.
 */
namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.DependencyInversion;
using Controladores;
using Solribex.Infraestrutura.Dependency;
#pragma warning disable CS1591

public sealed class FertilControladorModeloApresentacaoContainerRegistration : ImmutableContainerBuilder
{
	public FertilControladorModeloApresentacaoContainerRegistration() : base(GetRegistrations())
	{
	}

	/// <summary>
	/// An iterator, so registrations are produced lazily as the base constructor enumerates them,
	/// in the order of the yield statements.
	/// </summary>
	static IEnumerable<ContainerRegistration> GetRegistrations()
    {
		// Hydraulic and positional controllers for products 1 to 3, with additional Zalrevia
		// variants for product 1.
		yield return CreateTransient<ControladorFertilProduto1Hidraulico>();
		yield return CreateTransient<ControladorFertilProduto1HidraulicoZalrevia>();
		yield return CreateTransient<ControladorFertilProduto1Posicional>();
		yield return CreateTransient<ControladorFertilProduto1PosicionalZalrevia>();
		yield return CreateTransient<ControladorFertilProduto2Hidraulico>();
		yield return CreateTransient<ControladorFertilProduto2Posicional>();
		yield return CreateTransient<ControladorFertilProduto3Hidraulico>();
		yield return CreateTransient<ControladorFertilProduto3Posicional>();
		yield return CreateTransient<ControladorFertilIsobus>();
		// The factory and the seventeen presentation models below are registered the same
		// transient way as the controllers.
		yield return CreateTransient<FabricaControladorFertil>();
		yield return CreateTransient<ModeloApresentacaoAbastecerTanque>();
		yield return CreateTransient<ModeloApresentacaoCapacidadeTanque>();
		yield return CreateTransient<ModeloApresentacaoConfiguracaoControlador>();
		yield return CreateTransient<ModeloApresentacaoConfiguracaoMotorPosicional>();
		yield return CreateTransient<ModeloApresentacaoConfiguracaoMotorHidraulico>();
		yield return CreateTransient<ModeloApresentacaoConfiguracaoMotorPosicionalAvancado>();
		yield return CreateTransient<ModeloApresentacaoConfiguracaoMotorHidraulicoAvancado>();
		yield return CreateTransient<ModeloApresentacaoTabelaCalibracao>();
		yield return CreateTransient<ModeloApresentacaoTesteCalibracao>();
		yield return CreateTransient<ModeloApresentacaoCalibracaoHidraulico>();
		yield return CreateTransient<ModeloApresentacaoCalibracaoPosicional>();
		yield return CreateTransient<ModeloApresentacaoTesteRpmMaximoPosicional>();
		yield return CreateTransient<ModeloApresentacaoTesteRpmMaximoHidraulico>();
		yield return CreateTransient<ModeloApresentacaoTesteVolumeHidraulico>();
		yield return CreateTransient<ModeloApresentacaoTesteVolumePosicional>();
		yield return CreateTransient<ModeloApresentacaoSimulacaoHidraulico>();
		yield return CreateTransient<ModeloApresentacaoSimulacaoPosicional>();
    }
}
