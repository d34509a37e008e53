/*
 * Keeps the two tokens of a three-step sign-in: a request token, fetched or parsed from a query
 * string, and the access token that exchanging it with a PIN returns. The getters read fields
 * directly, so each needs its token set first.
 */
using Twitterizer;
using System.Text.RegularExpressions;

namespace TWLib
{
    public class TwitterizerWrap
    {
    private OAuthTokenResponse RequestTokenResponse;
    private OAuthTokenResponse AccessTokenResponse;


       public string GetTokenResponse(){
        return RequestTokenResponse.Token;
       }
       public void UpdateTokenResponse(string consumerKey, string consumerSecret, string callbackAddress){
        RequestTokenResponse = OAuthUtility.GetRequestToken(consumerKey,consumerSecret, callbackAddress);
       }

       public void UpdateTokenResponse(string tokenResponse){

         string token="", token_secret="";
         // Only word characters match, so "oauth_token=abc&oauth_token_secret=xyz" yields both
         // values, and a missing key leaves its value empty.
         string patternToken = @"(\w+)=(\w+)";
         MatchCollection matches = Regex.Matches(tokenResponse, patternToken);
         foreach(Match match in matches)
         {
            if(match.Groups[1].Value == "oauth_token"){
               token = match.Groups[2].Value;
            }
            else if(match.Groups[1].Value == "oauth_token_secret"){
               token_secret = match.Groups[2].Value;
            }
         }
         RequestTokenResponse = new OAuthTokenResponse()
         {
            Token = token,
            TokenSecret = token_secret
         };
        
       }
       public string GetTokenResponse2(){
        return AccessTokenResponse.Token;
       }
       public string GetTokenResponse2Secret(){
        return AccessTokenResponse.TokenSecret;
       }
       public void UpdateTokenResponse2(string consumerKey, string consumerSecret, string pin){
        // With neither UpdateTokenResponse overload called first, RequestTokenResponse is null
        // and this throws.
        AccessTokenResponse = OAuthUtility.GetAccessToken(consumerKey,consumerSecret, RequestTokenResponse.Token,pin);
       }
    }
}
