using System.Xml.Serialization;

namespace IxmeTra.Web
{
    //Dados do cartão de crédito
    public sealed record CardInfo(
      string CardholderName,    //Nome que está no cartão
      string ExpirationMonth,   //Mês de expiração - MM
      string ExpirationYear,    //Ano de expiração - AA
      string EncryptedCard,     //Número do cartão criptografado
      string SecurityCode);     //Código de segurança

    //Dados do pagamento
    public sealed record PaymentInfo(
       string TransactionType,  //Tipo da transação, conforme definido na IN.
       long Amount,             //Valor, com ponto após os algarismos centesimais (999.99).
       string ProductType,      //Tipo de Produto: 1 - Venda, 2 - Préautorização, 3 - PréautorizaçãoParcelada, 4 – Agendamento, 5 – Recorrência (Assinatura)
       int Installments);       //Número de parcelas da transação (Default: 1)

    //Dados do lojista
    public sealed record SellerInfo(
       string CodeAntiFraud,    //Chave do lojista para encriptação dos dados para antifraude, gerado pelo portal.
       string Code3DS,          //Chave do lojista para criptografia do campo de dados da autenticação (3DES), gerado pelo portal.
       string UrlSite3DS);      //URL de origem da transação no Site do lojista. Campo Id Affiliation do DataOnly.
                                //Deve ser o valor do atributo origin na tag <ap:service> na session request

    //Dados do cliente
    public sealed record CustomerInfo(
       string DocumentNumber,   //Número do documento do cliente
       string Email,            //E-mail do cliente
       string FirstName,        //Nome do cliente
       string LastName,         //Sobrenome do cliente
       string PhoneNumber,      //Número do telefone local
       string MobilePhoneNumber,//Número do telefone móvel
       string Address,          //Endereço do cliente
       string City,             //Cidade do cliente
       string State,            //Estado do cliente
       string ZipCode,          //CEP do cliente
       string Country,          //País do cliente
       string IpAddress = null);    //IP do dispositivo da compra

}
