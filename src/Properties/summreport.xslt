<xsl:stylesheet version="2.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:fn="http://www.w3.org/2005/xpath-functions"
                xmlns:hyp="urn:BelneLia/RensaVex">
  
  <xsl:output name="basic" method="text" version="2.0" doctype-system="about:legacy-compat"
              use-character-maps="common-text-chars hard-breaks"/>
  <xsl:character-map name="hard-breaks">
       <xsl:output-character character="&#xA;" string="&#xD;&#xA;"/>
    </xsl:character-map>
    <xsl:character-map name="common-text-chars">
        <xsl:output-character character="&#xA0;" string=" "/>
    </xsl:character-map>

  <!-- XslCompiledTransform runs this as XSLT 1.0 in forwards-compatible mode: it passes over
       the character maps and the output's name, so everything below is plain XSLT 1.0. -->

  <!-- One flowsheet object: its element name and tag, then each parameter that holds a Value. -->
  <xsl:template match="/*">
    <xsl:value-of select="concat(name(), ': ', TaggedName)"/>
    <xsl:if test=".//*[Value]">
      <xsl:text>&#xA;   </xsl:text>
      <xsl:for-each select=".//*[Value]">
        <xsl:value-of select="concat(name(), ' = ', Value, ' / ')"/>
      </xsl:for-each>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
